// Stand-in for the build's protected string table: its texts are not recovered. Each id gives a
// key made from the id alone (e.g. {37142}), the same on every call.
public static class StringTable
{
    public static string GetString(int id)
    {
        return "{" + id + "}";
    }
}
