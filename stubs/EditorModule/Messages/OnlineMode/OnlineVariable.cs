// Stand-in for the host IDE's online-mode values: live variables read from the device, code ranges, breakpoint places.

namespace EditorModule.Messages.OnlineMode;

public sealed record OnlineVariable(Guid UniqueId,
                                    string VariableName,
                                    string Value,
                                    bool IsForced,
                                    string TypeName,
                                    bool HasValue,
                                    bool HasChildren);
