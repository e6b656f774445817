/*
 * Makes a window easy to dismiss. When it opens, the first TextBox among its visual descendants
 * gets focus with its text selected. Pressing Escape closes it, and losing activation closes it
 * when CanClose is true. The three window handlers are attached in OnAttached and removed both in
 * OnDetaching and in Close, which unhooks them before calling Window.Close.
 */
using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

using FunctionalProgramming;

namespace StEditor.Infrastructure.Adapters.Behaviors;

internal sealed class ForceWindowBehavior : Behavior<Window>
{
  /// <summary>
  /// CanClose is a styled property so it can be set or bound from markup. It defaults to false, so
  /// by default deactivation does not close the window.
  /// </summary>
  public static readonly StyledProperty<bool> CanCloseProperty = AvaloniaProperty.Register<ForceWindowBehavior, bool>("CanClose");

  public bool CanClose
  {
    get => this.GetValue(CanCloseProperty);
    set => this.SetValue(CanCloseProperty, value);
  }

  protected override void OnAttached()
  {
    base.OnAttached();

    if (this.AssociatedObject is null)
    {
      return;
    }

    this.AssociatedObject.Opened += this.OnWindowOpened;
    this.AssociatedObject.KeyDown += this.OnKeyDown;
    this.AssociatedObject.Deactivated += this.OnDeactivate;
  }

  protected override void OnDetaching()
  {
    base.OnDetaching();

    if (this.AssociatedObject is null)
    {
      return;
    }

    this.AssociatedObject.Opened -= this.OnWindowOpened;
    this.AssociatedObject.KeyDown -= this.OnKeyDown;
    this.AssociatedObject.Deactivated -= this.OnDeactivate;
  }

  private void OnWindowOpened(object? sender, EventArgs args)
  {
    if (this.AssociatedObject is null)
    {
      return;
    }

    // FirstOrDefault gives null when the window holds no TextBox, and the chain then focuses
    // nothing.
    this.AssociatedObject
      .GetVisualDescendants()
      .OfType<TextBox>()
      .FirstOrDefault()
      .AsOption()
      .Tap((TextBox textBox) =>
      {
        _ = textBox.Focus();
        textBox.SelectAll();
      });
  }

  private void OnKeyDown(object? sender, KeyEventArgs args)
  {
    // Escape is matched regardless of modifier keys, and the key event is not marked handled.
    Unit.Default
      .Some()
      .Where(_ => args.Key == Key.Escape)
      .Tap(_ => this.Close());
  }

  private void OnDeactivate(object? sender, EventArgs args)
  {
    Unit.Default
      .Some()
      .Where(_ => this.CanClose)
      .Tap(_ => this.Close());
  }

  private void Close()
  {
    if (this.AssociatedObject is null)
    {
      return;
    }

    // The handlers are unhooked first, so none of this behavior's handlers run again while the
    // window closes.
    this.AssociatedObject.Opened -= this.OnWindowOpened;
    this.AssociatedObject.KeyDown -= this.OnKeyDown;
    this.AssociatedObject.Deactivated -= this.OnDeactivate;

    this.AssociatedObject.Close();
  }
}
