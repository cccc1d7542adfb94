/*
 * Six TextBoxes built in code each hold one digit and stay in step with the Code dependency
 * property in both directions. The _syncing flag stops a write on one side from echoing back to
 * the other. Typing, pasting and arrow or Backspace keys move focus between boxes. Every edit goes
 * through Commit, which joins the box texts into Code and submits once six digits are present.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace VeldaLia.Views;

/// <summary>
/// Six single-digit boxes acting as one code field, synced to a dependency property,
/// with an optional <see cref="SubmitCommand"/> run once all six digits are entered
/// (or on Enter). Supports Backspace/arrow navigation and pasting a whole code.
/// </summary>
public partial class CodeBoxes : UserControl
{
    private const int Length = 6;

    /// <summary>
    /// The change callback redraws the boxes through Show, which does nothing while Commit is
    /// writing Code.
    /// </summary>
    public static readonly DependencyProperty CodeProperty = DependencyProperty.Register(
        nameof(Code), typeof(string), typeof(CodeBoxes),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((CodeBoxes)d).Show((string)e.NewValue)));

    public static readonly DependencyProperty SubmitCommandProperty = DependencyProperty.Register(
        nameof(SubmitCommand), typeof(ICommand), typeof(CodeBoxes));

    public string Code
    {
        get => (string)GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    public ICommand? SubmitCommand
    {
        get => (ICommand?)GetValue(SubmitCommandProperty);
        set => SetValue(SubmitCommandProperty, value);
    }

    private readonly TextBox[] _boxes;
    /// <summary>
    /// True while either side is being written, so Show and OnBoxChanged do not trigger each other.
    /// </summary>
    private bool _syncing;

    public CodeBoxes()
    {
        InitializeComponent();
        _boxes = Enumerable.Range(0, Length).Select(i =>
        {
            var box = new TextBox { Style = (Style)Resources["OtpBox"] };
            AutomationProperties.SetName(box, $"Code digit {i + 1}");
            // Typed text containing any non-digit is rejected; pastes are handled separately by
            // OnPaste.
            box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
            box.TextChanged += OnBoxChanged;
            box.PreviewKeyDown += OnBoxKeyDown;
            DataObject.AddPastingHandler(box, OnPaste);
            Boxes.Children.Add(box);
            return box;
        }).ToArray();
    }

    /// <summary>Wipe the boxes; optionally focus back to the first (e.g. on a wrong-code error).</summary>
    public void Clear(bool focusFirst)
    {
        Code = "";
        // Show is called directly because setting Code when it is already "" raises no change
        // callback.
        Show("");
        if (focusFirst) _boxes[0].Focus();
    }

    /// <summary>Focus into the code (e.g. when its view appears) — the first empty box.</summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Only when the control itself gets focus, not one of its boxes, focus moves to the first
        // empty box, or to the last box if all six are full.
        if (ReferenceEquals(e.NewFocus, this))
            (_boxes.FirstOrDefault(b => b.Text.Length == 0) ?? _boxes[^1]).Focus();
    }

    private void Show(string code)
    {
        // Guards against the callback running before the constructor has built the boxes.
        if (_syncing || _boxes is null) return;
        _syncing = true;
        for (int i = 0; i < Length; i++)
            _boxes[i].Text = code != null && i < code.Length ? code[i].ToString() : "";
        _syncing = false;
    }

    private void OnBoxChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        int index = Array.IndexOf(_boxes, sender);
        // Moves on after a digit is entered, except from the last box.
        if (((TextBox)sender).Text.Length == 1 && index < Length - 1) Select(index + 1);
        Commit();
    }

    private void OnBoxKeyDown(object sender, KeyEventArgs e)
    {
        int index = Array.IndexOf(_boxes, sender);
        // Backspace in an empty box steps back to the previous box; in a filled box it deletes as
        // usual.
        if (e.Key == Key.Back && _boxes[index].Text.Length == 0 && index > 0)
        {
            Select(index - 1);
            return;
        }
        if (e.Key == Key.Left && index > 0) { Select(index - 1); e.Handled = true; }
        else if (e.Key == Key.Right && index < Length - 1) { Select(index + 1); e.Handled = true; }
        else if (e.Key == Key.Enter) { Submit(); e.Handled = true; }
    }

    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetData(typeof(string)) is not string text) return;
        // Keeps the first six digits of any text, so "123 456" becomes "123456"; text with no
        // digits returns early and the paste is not cancelled.
        var digits = new string(text.Where(char.IsDigit).Take(Length).ToArray());
        if (digits.Length == 0) return;
        // Stops the default paste so the whole text does not land in one box.
        e.CancelCommand();
        Show(digits);
        // Focuses the box after the last pasted digit, capped at the last box: 3 digits selects
        // the fourth box, 6 digits the sixth.
        Select(Math.Min(digits.Length, Length - 1));
        Commit();
    }

    private void Select(int index)
    {
        _boxes[index].Focus();
        _boxes[index].SelectAll();
    }

    private void Commit()
    {
        _syncing = true;
        // Written under _syncing so the change callback does not redraw the boxes in the middle of
        // an edit.
        Code = string.Concat(_boxes.Select(b => b.Text));
        _syncing = false;
        if (Code.Length == Length) Submit();
    }

    private void Submit()
    {
        // Enter with an incomplete code, or a command that cannot run, does nothing.
        if (Code.Length == Length && (SubmitCommand?.CanExecute(null) ?? false))
            SubmitCommand.Execute(null);
    }
}
