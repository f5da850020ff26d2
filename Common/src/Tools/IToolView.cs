namespace Common.Tools
{
    /// <summary>
    /// Starts a tool from the Tools enum, optionally with a data context, or leaves tool mode.
    /// </summary>
    public interface IToolView
    {
        bool StartTool(Tools tool, object dataContext = null);

        bool ExitToolsMode();

    }
}
