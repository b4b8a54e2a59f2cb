// Stand-in for the hidden string and number tables that the Google wizard reads by id. It decodes nothing and
// holds no text: each lookup gives back the id it is asked for.
namespace Finkit.ManicTime.Client.Main
{
    public static class Strings
    {
        public static string GetString(int id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static class IntLookup
    {
        public static int GetInt(int id) => id;
    }
}
