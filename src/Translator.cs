/*
 * Converts language-server completion items, diagnostics and online variable messages into the
 * editor's view models and boundary objects. It does this through stateless static From overloads,
 * chosen by argument type, which can be called in any order. Diagnostics pass through two steps: a
 * server DiagnosticMessage becomes DiagnosticData with an application Severity, and that
 * DiagnosticData becomes a DiagnosticViewModel with a MessageSeverity.
 */
using System;
using System.Collections.Immutable;
using Alta.Themes.Controls.CompletionBox;
using AgentModel.Contract;
using LanguageServerProxy.Messages.Completion;
using LanguageServerProxy.Messages.Responses.Diagnostics;
using StEditor.Application.BoundaryObjects;
using StEditor.Infrastructure.Adapters.ViewModels;
using StEditor.Infrastructure.Details;
using Avalonia.Svg.Skia;
using AvaloniaEdit.Document;
using EditorModule.Messages.OnlineMode;
using OnlineVariable = StEditor.Infrastructure.Adapters.ViewModels.OnlineVariableViewModel;
using OnlineVariableValue = StEditor.Infrastructure.Adapters.ViewModels.OnlineVariableValueViewModel;

namespace StEditor.Infrastructure;

internal sealed class Translator
{
    /// <summary>
    /// Each edit range keeps its line numbers but has offset subtracted from both character
    /// positions. For example, a range from character 10 to 14 with offset 4 becomes 6 to 10.
    /// </summary>
    internal static Alta.Themes.Controls.CompletionBox.CompletionItemData From(CompletionItem item, uint offset)
    {
        // Stays null when the item carries no TextEditV2, so the completion box receives an item
        // without any edit.
        global::Alta.Themes.Controls.CompletionBox.TextEdit? textEdit = null;

        if (item.TextEditV2 is { } edit)
        {
            // Each of the three ranges is converted only when present. A missing Range,
            // InsertRange or ReplaceRange stays null rather than becoming an empty range.
            textEdit = new global::Alta.Themes.Controls.CompletionBox.TextEdit(
                edit.Range is { } r ? new global::Alta.Themes.Controls.CompletionBox.Range(
                    new global::Alta.Themes.Controls.CompletionBox.Position(r.Start.Line, r.Start.Character - offset),
                    new global::Alta.Themes.Controls.CompletionBox.Position(r.End.Line, r.End.Character - offset)) : null,
                edit.InsertRange is { } ir ? new global::Alta.Themes.Controls.CompletionBox.Range(
                    new global::Alta.Themes.Controls.CompletionBox.Position(ir.Start.Line, ir.Start.Character - offset),
                    new global::Alta.Themes.Controls.CompletionBox.Position(ir.End.Line, ir.End.Character - offset)) : null,
                edit.ReplaceRange is { } rr ? new global::Alta.Themes.Controls.CompletionBox.Range(
                    new global::Alta.Themes.Controls.CompletionBox.Position(rr.Start.Line, rr.Start.Character - offset),
                    new global::Alta.Themes.Controls.CompletionBox.Position(rr.End.Line, rr.End.Character - offset)) : null);
        }

        // A null LabelDescription becomes an empty string, while ImageSource and Label pass
        // through unchanged.
        return new global::Alta.Themes.Controls.CompletionBox.CompletionItemData(item.ImageSource, item.Label, item.LabelDescription ?? string.Empty, textEdit);
    }

    internal static StEditor.Infrastructure.Details.CompletionItemData From(CompletionItem item, IAgent<Exception> errorHandler, IAgent presenter,
        ITextSourceVersion documentVersionAtRequest)
    {
        // The SVG image is loaded from ImageSource only when it is set, and is null otherwise. The
        // original item, both agents and the document version are handed on unchanged.
        return new StEditor.Infrastructure.Details.CompletionItemData(item, item.ImageSource == null ? null : new SvgImage { Source = SvgSource.LoadFromSvg(item.ImageSource) },
            errorHandler, presenter, documentVersionAtRequest);
    }

    internal static OnlineVariable From(global::EditorModule.Messages.OnlineMode.OnlineVariable variable)
    {
        // The second value starts as an empty, unforced value. A variable reporting children gets
        // exactly one placeholder child from OnlineVariable.AsEmpty() rather than real children,
        // and one without children gets an empty list.
        return new OnlineVariable(
            variable.UniqueId,
            variable.VariableName,
            new OnlineVariableValue(variable.Value, variable.IsForced),
            variable.TypeName, new OnlineVariableValue(string.Empty, false),
             variable.HasValue,
             variable.HasChildren ? [OnlineVariable.AsEmpty()] : []
        );
    }

    internal static DiagnosticViewModel From(DiagnosticData dm)
    {
        // Copies the four position numbers and the message unchanged, and translates only the
        // severity through the overload below.
        return new DiagnosticViewModel(
            dm.StartLine, dm.StartCharacter, dm.EndLine, dm.EndCharacter, From(dm.EditorDiagnosticSeverity), dm.Message);
    }

    internal static MessageSeverity From(StEditor.Application.BoundaryObjects.Severity s)
    {
        // Maps each of the four severities to the one with the same name. Any other value throws
        // NotSupportedException.
        return s switch
        {
            StEditor.Application.BoundaryObjects.Severity.Error => MessageSeverity.Error,
            StEditor.Application.BoundaryObjects.Severity.Warning => MessageSeverity.Warning,
            StEditor.Application.BoundaryObjects.Severity.Information => MessageSeverity.Information,
            StEditor.Application.BoundaryObjects.Severity.Hint => MessageSeverity.Hint,
            _ => throw new NotSupportedException()
        };
    }

    internal static DiagnosticData From(DiagnosticMessage dm)
    {
        // Line and character numbers are copied as they are, without any offset adjustment. This
        // differs from the completion-edit conversion above.
        return new DiagnosticData(
            dm.Range.Start.Line, dm.Range.Start.Character, dm.Range.End.Line, dm.Range.End.Character, From(dm.Severity), dm.Message);
    }

    /// <summary>
    /// Within this class, only the DiagnosticMessage overload calls this. An unknown server
    /// severity throws NotSupportedException, so the whole diagnostic conversion fails instead of
    /// defaulting.
    /// </summary>
    private static StEditor.Application.BoundaryObjects.Severity From(DiagnosticMessageSeverity s)
    {
        return s switch
        {
            DiagnosticMessageSeverity.Error => StEditor.Application.BoundaryObjects.Severity.Error,
            DiagnosticMessageSeverity.Warning => StEditor.Application.BoundaryObjects.Severity.Warning,
            DiagnosticMessageSeverity.Information => StEditor.Application.BoundaryObjects.Severity.Information,
            DiagnosticMessageSeverity.Hint => StEditor.Application.BoundaryObjects.Severity.Hint,
            _ => throw new NotSupportedException()
        };
    }
}
