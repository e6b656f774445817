// Application layer of the ST editor plug-in: the plug-in names under which
// the four message adapters and the document factories are addressed (each is the NSS of a Urn).
namespace StEditor.Application;

public static class Constants
{
    public const string ProgramPluginName = "StEditor.Program";
    public const string FunctionPluginName = "StEditor.Function";
    public const string FunctionBlockPluginName = "StEditor.FunctionBlock";
    public const string GlobalVariableListPluginName = "StEditor.GlobalVariableList";
}
