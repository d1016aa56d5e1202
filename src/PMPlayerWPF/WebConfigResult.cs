/*
 * Holds a web-config request's URL, outcome text and elapsed milliseconds.
 */
namespace PMPlayerWPF
{
    public sealed class WebConfigResult
    {
        public string Url = ""; public string Outcome = "invalid_response";
        public double ElapsedMs;
    }
}
