/*
 * Converts language-server completion items and online-mode variable messages into the objects the
 * editor's views use. The class holds no state, so its three static From overloads can be called
 * in any order. One overload builds completion-box data with character positions shifted by a
 * caller-supplied offset. Another wraps the raw item together with its parsed SVG image and two
 * agents. The last builds an online variable view model.
 */
using System;
using System.Collections.ObjectModel;
using Alta.Themes.Controls.CompletionBox;
using Avalonia.Svg;
using AgentModel.Contract;
using LanguageServerProxy.Messages.Completion;
using StEditor.Infrastructure.Adapters.ViewModels;
using StEditor.Infrastructure.Details;
using MesCompItem = LanguageServerProxy.Messages.Completion.CompletionItem;
using MesCompRange = LanguageServerProxy.Messages.Completion.Range;
using MesCompTextEdit = LanguageServerProxy.Messages.Completion.TextEdit;
using MesCompTextEditV2 = LanguageServerProxy.Messages.Completion.TextEditV2;
using OnlineVarMes = EditorModule.Messages.OnlineMode.OnlineVariable;
using Position = Alta.Themes.Controls.CompletionBox.Position;
using Range = Alta.Themes.Controls.CompletionBox.Range;
using TextEdit = Alta.Themes.Controls.CompletionBox.TextEdit;

namespace StEditor.Infrastructure
{
    internal sealed class Translator
    {
        #region Completion items methods

        /// <summary>
        /// Only the Character of each start and end is reduced by offset; Line values pass through
        /// unchanged. For example, Character 12 with offset 4 becomes 8.
        /// </summary>
        internal static Alta.Themes.Controls.CompletionBox.CompletionItemData From(MesCompItem item, UInt32 offset)
        {
            // Stays null when the item carries no TextEditV2, since only that field is read here;
            // the completion-box data then receives a null edit.
            TextEdit? textEdit = null;
            if (item.TextEditV2.HasValue is true)
            {
                var editV2 = item.TextEditV2.Value;
                // Range, InsertRange and ReplaceRange are converted separately, so any one that is
                // absent becomes null without affecting the others.
                textEdit = new(editV2.Range.HasValue is true
                    ? new Range(
                        new Position(editV2.Range.Value.Start.Line, editV2.Range.Value.Start.Character - offset),
                        new Position(editV2.Range.Value.End.Line, editV2.Range.Value.End.Character - offset))
                    : null,
                    editV2.InsertRange.HasValue is true
                    ? new Range(
                        new Position(editV2.InsertRange.Value.Start.Line, editV2.InsertRange.Value.Start.Character - offset),
                        new Position(editV2.InsertRange.Value.End.Line, editV2.InsertRange.Value.End.Character - offset))
                    : null,
                    editV2.ReplaceRange.HasValue is true
                    ? new Range(
                        new Position(editV2.ReplaceRange.Value.Start.Line, editV2.ReplaceRange.Value.Start.Character - offset),
                        new Position(editV2.ReplaceRange.Value.End.Line, editV2.ReplaceRange.Value.End.Character - offset))
                    : null
                    );
            }

            // A null LabelDescription is replaced by an empty string.
            return new Alta.Themes.Controls.CompletionBox.CompletionItemData(item.ImageSource, item.Label,
                item.LabelDescription ?? String.Empty, textEdit);
        }

        /// <summary>
        /// The image is null when ImageSource is null; otherwise ImageSource is loaded as SVG text
        /// into an SvgImage.
        /// </summary>
        internal static Details.CompletionItemData From(MesCompItem item, IAgent<Exception> errorHandler,
            IAgent presenter) =>
            new(
                item: item,
                image: item.ImageSource is null
                    ? null
                    : new SvgImage { Source = SvgSource.LoadFromSvg(item.ImageSource) },
                errorHandler: errorHandler,
                presenter: presenter);

        #endregion

        #region Online mode methods

        /// <summary>
        /// The prepared value always starts empty and not forced. When HasChildren is true, the
        /// children collection gets one element from OnlineVariableViewModel.AsEmpty(), so that
        /// list is not empty.
        /// </summary>
        internal static OnlineVariableViewModel From(OnlineVarMes variable) =>
            new OnlineVariableViewModel(variable.UniqueId, variable.VariableName,
                value: new OnlineVariableValueViewModel(variable.Value, variable.IsForced),
                type: variable.TypeName,
                preparedValue: new OnlineVariableValueViewModel(String.Empty, false),
                hasValue: variable.HasValue,
                (variable.HasChildren is false)
                    ? new ObservableCollection<OnlineVariableViewModel>()
                    : new ObservableCollection<OnlineVariableViewModel>() { OnlineVariableViewModel.AsEmpty() });


        #endregion
    }
}
