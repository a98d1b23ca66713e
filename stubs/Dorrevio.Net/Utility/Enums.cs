// Stand-in for the maker's Dorrevio.Net library: the run modes and error codes that atomhopper uses.
namespace Dorrevio.Net.Utility
{
    public enum RunMode
    {
        INTERACTIVE,
        DRYRUN,
        NOTALLOW
    }

    public enum ERROR_CODE
    {
        ERROR_INTERNAL_SERVER_CONTCT_DORREVIO_SUPPORT,
        XML_PARSING_ERROR,
        ERROR_SQL,
        ARGUMENT_ERROR
    }

    public enum ERROR_SEVERITY
    {
        High,
        Error,
        Critical
    }
}
