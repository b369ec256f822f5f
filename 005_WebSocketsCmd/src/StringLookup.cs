// NORVOVAN-JALRERO's string table (the obfuscator's lost StringLookup class), holding only the ids its code uses.
// Each id is an offset in the original string heap (4-byte length, then UTF-16 text), so the gap to the next id gives
// the length: (next - id - 4) / 2. LicenseKey's values are 002's LicenseKey literals, which fit those lengths; the handler's
// follow 003's table, which has the same run of lengths (request keys 10 and 4 = "functionID"/"args", heartbeat, messages).
// 44870/44930 are 28 and 35 characters long in the original: no twin spells those names, so 002's IssuerCA / SubjectCN stand in.
internal static class StringLookup
{
    public static string Get(int id)
    {
        switch (id)
        {
            case 42430: return "1";
            case 44262: return "License.GetValueByTagName";
            case 44316: return "SetLicenseKey";
            case 44346: return "Domain: ";
            case 44366: return "DonViDuocCap";
            case 44394: return "*";
            case 44400: return "/";
            case 44406: return "The license not correspond";
            case 44462: return "License.SetLicenseKey";
            case 44508: return "NgayBatDau";
            case 44532: return "NgayKetThuc";
            case 44558: return "The license has expired or not yet valid";
            case 44642: return "Set license success";
            case 44684: return "The license invalid";
            case 44726: return "Can not get certificate";
            case 44776: return "app";
            case 44786: return "1b6389d0f42b1065d4c36811e6129c314d78d669";
            case 44870: return "NORVOVAN Certification Authority";
            case 44930: return "NORVOVAN SOFTWARE - NORVOVAN CA - TEST SIGN";
            case 45004: return "00:00:00";
            case 45024: return "functionID";
            case 45048: return "args";
            case 45060: return "ping";
            case 45072: return "pong";
            case 45084: return "Can not parse json";
            case 45124: return "License not set for: ";
            case 45170: return "Plugin version: ";
            case 45206: return "Sent";
            case 45218: return "file:\\";
            case 45234: return "/";
        }
        return null;
    }
}
