/*
 * Supplies a public static Twice function for the plugin loading tests.
 */
namespace Tests
{
    public static class TestPlugin
    {
        public static double Twice(double x)
        {
            return x * 2;
        }
    }
}
