namespace cyrelor.Application.Responses.ClaimResponse;

public class ClaimDetailsResponse
{
}
