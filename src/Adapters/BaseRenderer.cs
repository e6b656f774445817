/*
 * Gives AvaloniaEdit renderers a common base. Draw, AddToTextView and RemoveFromTextView do
 * nothing, and the Text layer is the default. A subclass overrides only what it needs, as the
 * debugger line renderer does with Draw and Layer.
 */
using Avalonia.Media;
using Avalonia.Platform;
using AvaloniaEdit.Rendering;
using StEditor.Application.Messages;
using AgentModel;
using AgentModel.Contract;
using AvaloniaEdit.Document;
using EditorModule.Messages.Events;
using FunctionalProgramming;
using StEditor.Application.BoundaryObjects;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Adapters.ViewModels;
using EditorModule.MessageSystem;

namespace StEditor.Infrastructure.Adapters
{
    public abstract class BaseRenderer : IBackgroundRenderer, ITextViewConnect
    {
        public virtual KnownLayer Layer => KnownLayer.Text;

        public virtual void Draw(TextView textView, DrawingContext drawingContext)
        { }

        public virtual void AddToTextView(TextView textView)
        { }

        public virtual void RemoveFromTextView(TextView textView)
        { }
    }
}
