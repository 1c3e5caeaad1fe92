namespace cyrelor.Shared.Utility;

public class CustomUtility
{
    public static string GetInitials(string fullName)
    {
        if (string.IsNullOrEmpty(fullName))
        {
            return string.Empty;
        }

        string[] names = fullName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        if (names.Length == 1 && fullName.ToLower() != "pre-authorization")
        {
            if (names[0].Length < 2)
            {
                return names[0].ToUpper();
            }
            return names[0].Substring(0, 2).ToUpper();
        }

        string value = string.Empty;

        if ((names).Length > 2 || fullName.ToLower() == "pre-authorization")
        {
            value = fullName.ToLower().Trim() switch
            {
                // Insurance AR D1     ID1
                "insurance ar d1" => "ID1",
                // MVA Arbitration & Litigation    AL
                "mva arbitration & litigation" => "AL",
                // Payment validation & Negotiations Department     PV
                "payment validation & negotiations department" => "pv",
                // Insurance AR D2     ID2
                "insurance ar d2" => "ID2",
                // Pre-Authorization   PA
                "pre-authorization" => "PA",
                // Patient's AR Management    PM
                "patient ar management" => "PM",
                _ => value
            };
        }

        if (value == string.Empty)
        {
            // Otherwise, split into words and take the first letter of each word
            value = string.Concat(names.Select(word => word[0]));
        }

        // Return the result as upper case
        return value.ToUpper();
    }
}
