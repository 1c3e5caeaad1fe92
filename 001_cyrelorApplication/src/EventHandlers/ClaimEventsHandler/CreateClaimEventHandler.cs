namespace cyrelor.Application.EventHandlers.ClaimEventsHandler
{
}
