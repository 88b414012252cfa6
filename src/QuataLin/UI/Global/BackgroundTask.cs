/*
 * Three string constants naming background jobs: schema load, query run and XML extraction.
 */
namespace QuataLin.UI.Global
{
    public class BackgroundTask
    {
        public const string LOAD_SCHEMA = "LoadSchema";
        public const string RUN_QUERY = "RunQuery";
        public const string EXTRACT_XML = "ExtractXml";
    }
}
