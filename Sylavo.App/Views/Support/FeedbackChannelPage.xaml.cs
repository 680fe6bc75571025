/*
 * Loads the active feedback cycle through session.Melratix, renders its categories and questions
 * as a form, and submits the answers back as one JSON payload. Load prefills earlier answers into
 * responses before BuildSections runs, so each control that BuildQuestion creates starts from, and
 * keeps writing into, the ResponseValue stored for its question version id. BuildQuestion also
 * records a QuestionMeta per question, and OnSubmit walks that list in render order, turning each
 * stored ResponseValue into an answer with BuildAnswer. Per-category note boxes are kept
 * separately in notes and sent as category_notes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Sylavo.App.Services;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sylavo.App.Views.Support;

public partial class FeedbackChannelPage : UserControl
{
    private readonly AppSession session;
    /// <summary>
    /// One entry per rendered question, in the order shown; OnSubmit validates in this order, so
    /// the first unanswered required question is the one reported.
    /// </summary>
    private readonly List<QuestionMeta> questions = new();
    /// <summary>
    /// Keyed by question version id and shared with the controls, which mutate these instances
    /// directly; BuildSections does not clear it, so prefilled values survive a rebuild.
    /// </summary>
    private readonly Dictionary<long, ResponseValue> responses = new();
    /// <summary>
    /// Category id to its note box; a repeated category id keeps only the last box.
    /// </summary>
    private readonly Dictionary<long, TextBox> notes = new();
    private long cycleId;
    /// <summary>
    /// Drives the submit button label; becomes true after a successful submit even if the server
    /// reported false.
    /// </summary>
    private bool alreadySubmitted;

    private sealed class QuestionMeta
    {
        public required long VersionId { get; init; }
        public required string Type { get; init; }
        public required string Text { get; init; }
        public required bool Required { get; init; }
    }

    /// <summary>
    /// Mutable answer for one question; which field counts depends on the question type, with Scale
    /// null meaning no scale answer and Selected used by both single and multi select.
    /// </summary>
    private sealed class ResponseValue
    {
        public int? Scale;
        public readonly List<string> Selected = [];
        public string Text = "";
    }

    /// <summary>
    /// Load is async void, so the constructor returns at its first await and the form fills in
    /// later.
    /// </summary>
    public FeedbackChannelPage(AppSession session)
    {
        InitializeComponent();
        this.session = session;
        Load();
    }

    /// <summary>
    /// Only Load uses this; it does not touch StateBody visibility, so callers manage that
    /// themselves.
    /// </summary>
    private void ShowState(string title, string body)
    {
        StateTitle.Text = title;
        StateBody.Text = body;
        StatePanel.Visibility = Visibility.Visible;
        FormPanel.Visibility = Visibility.Collapsed;
    }

    private async void Load()
    {
        ShowState("Loading feedback…", "");
        StateBody.Visibility = Visibility.Collapsed;
        try
        {
            var active = await session.Melratix.ActiveFeedbackAsync() as JsonObject;
            StateBody.Visibility = Visibility.Visible;
            var cycle = active?["cycle"] as JsonObject;
            if (cycle == null)
            {
                ShowState("No active feedback cycle", "There's nothing to answer right now. Thanks for checking in!");
                return;
            }
            cycleId = (long)MelratixHelpers.ToNumber(cycle["cycle_id"]);
            alreadySubmitted = active?["already_submitted"]?.GetValue<bool>() ?? false;
            CycleTitle.Text = cycle["title"]?.GetValue<string>() ?? "Feedback";
            // Must run before BuildSections: StateFor would otherwise create empty entries that
            // the controls bind to, and PrefillFrom would then replace them in the dictionary,
            // leaving saved answers neither shown nor submitted unless edited.
            PrefillFrom(active?["previous_submission"] as JsonObject);
            BuildSections(active?["categories"] as JsonArray ?? []);
            SubmitButton.Content = alreadySubmitted ? "Update feedback" : "Submit feedback";
            if (alreadySubmitted) ShowBanner("You've already submitted this cycle. Your previous answers are pre-filled — edit and re-submit to update them.", (Brush)FindResource("InfoBrush"));
            StatePanel.Visibility = Visibility.Collapsed;
            FormPanel.Visibility = Visibility.Visible;
        }
        catch (MelratixWhitelistException)
        {
            ShowState("Please sign in first", "We need your wallet signed in to show feedback questions tied to your account.");
            // StateBody is still collapsed if the await threw, so it is made visible again here.
            StateBody.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Falls back to a generic message when the exception message is empty.
            ShowState("Couldn't load feedback", ex.Message.Length > 0 ? ex.Message : "Failed to load feedback.");
            StateBody.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Entries whose key is not a number or whose value is not an object are skipped; a scale is
    /// kept only when scale_value is a JSON number.
    /// </summary>
    private void PrefillFrom(JsonObject? previous)
    {
        if (previous?["responses_by_version"] is JsonObject byVersion)
        {
            foreach (var (versionKey, node) in byVersion)
            {
                if (!long.TryParse(versionKey, out var versionId) || node is not JsonObject r) continue;
                var value = new ResponseValue
                {
                    Scale = r["scale_value"] is { } s && s.GetValueKind() == JsonValueKind.Number ? (int)MelratixHelpers.ToNumber(s) : null,
                    Text = r["text_value"]?.GetValue<string>() ?? ""
                };
                // Empty strings in selected_values are dropped so they never reach the checkboxes
                // or the payload.
                if (r["selected_values"] is JsonArray arr)
                    foreach (var v in arr)
                        if (v?.GetValue<string>() is { Length: > 0 } selected)
                            value.Selected.Add(selected);
                responses[versionId] = value;
            }
        }
    }

    /// <summary>
    /// Get-or-create, so every built question has exactly one ResponseValue in responses and
    /// OnSubmit finds the same instance the controls modify.
    /// </summary>
    private ResponseValue StateFor(long versionId)
    {
        if (!responses.TryGetValue(versionId, out var value))
        {
            value = new ResponseValue();
            responses[versionId] = value;
        }
        return value;
    }

    /// <summary>
    /// Rebuilds the whole form; questions and notes are reset with the UI, while responses is kept.
    /// </summary>
    private void BuildSections(JsonArray categories)
    {
        Sections.Children.Clear();
        questions.Clear();
        notes.Clear();

        foreach (var category in categories.OfType<JsonObject>())
        {
            var categoryId = (long)MelratixHelpers.ToNumber(category["category_id"]);
            var section = new StackPanel();
            section.Children.Add(new TextBlock { Text = category["title"]?.GetValue<string>() ?? "", FontSize = 16, FontWeight = FontWeights.Bold });
            var description = category["description"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(description))
                section.Children.Add(new TextBlock { Text = description, Style = (Style)FindResource("HelperText"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

            foreach (var question in (category["questions"] as JsonArray ?? []).OfType<JsonObject>())
                section.Children.Add(BuildQuestion(question));

            // Each category gets one optional free-text note, read back by OnSubmit.
            section.Children.Add(new TextBlock { Text = "Additional thoughts on this section (optional)", Style = (Style)FindResource("FieldLabel"), Margin = new Thickness(0, 16, 0, 0) });
            var noteBox = new TextBox { Style = (Style)FindResource("AppInput"), Margin = new Thickness(0, 6, 0, 0), MinHeight = 64, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top };
            notes[categoryId] = noteBox;
            section.Children.Add(noteBox);

            Sections.Children.Add(new Border { Style = (Style)FindResource("GlassCard"), Padding = new Thickness(20), Margin = new Thickness(0, 0, 0, 12), Child = section });
        }
    }

    /// <summary>
    /// Records the question before building controls, so even an unknown type is validated at
    /// submit; such a question gets only its label, and BuildAnswer returns null for it, so if it
    /// is required, submission stops there.
    /// </summary>
    private UIElement BuildQuestion(JsonObject question)
    {
        var versionId = (long)MelratixHelpers.ToNumber(question["version_id"]);
        var type = question["question_type"]?.GetValue<string>() ?? "";
        var required = question["is_required"]?.GetValue<bool>() ?? false;
        questions.Add(new QuestionMeta { VersionId = versionId, Type = type, Text = question["text"]?.GetValue<string>() ?? "", Required = required });

        var box = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        var label = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
        label.Inlines.Add(question["text"]?.GetValue<string>() ?? "");
        if (required) label.Inlines.Add(new System.Windows.Documents.Run(" *") { Foreground = (Brush)FindResource("RedBrush") });
        box.Children.Add(label);

        var state = StateFor(versionId);
        // Null and empty options are removed before building choices.
        var options = (question["options"] as JsonArray ?? [])
            .Select(o => o?.GetValue<string>() ?? "")
            .Where(o => o.Length > 0)
            .ToList();

        switch (type)
        {
            case "scale_1_5": box.Children.Add(BuildScale(state, Enumerable.Range(1, 5), "1 — strongly disagree", "5 — strongly agree")); break;
            case "nps_0_10": box.Children.Add(BuildScale(state, Enumerable.Range(0, 11), "0 — not at all likely", "10 — extremely likely")); break;
            case "single_select": box.Children.Add(BuildSelect(state, options, false)); break;
            case "multi_select": box.Children.Add(BuildSelect(state, options, true)); break;
            case "free_text":
                var textBox = new TextBox { Style = (Style)FindResource("AppInput"), Margin = new Thickness(0, 8, 0, 0), MinHeight = 64, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top, Text = state.Text };
                // Writes on every keystroke, so state.Text is always current at submit time.
                textBox.TextChanged += (_, _) => state.Text = textBox.Text;
                box.Children.Add(textBox);
                break;
        }

        return box;
    }

    /// <summary>
    /// Lays the buttons out in one equal-width row, for example 11 for nps_0_10 (values 0 through
    /// 10) or 5 for scale_1_5.
    /// </summary>
    private UIElement BuildScale(ResponseValue state, IEnumerable<int> values, string lowLegend, string highLegend)
    {
        var row = new UniformGrid { Rows = 1, Margin = new Thickness(0, 10, 0, 0) };
        var buttons = new List<(int Value, Button Button)>();

        foreach (var value in values)
        {
            var button = new Button { Content = value.ToString(), Margin = new Thickness(0, 0, 6, 0), MinWidth = 36, Height = 36, Cursor = System.Windows.Input.Cursors.Hand };
            // The click handler repaints through the buttons list, which is complete by the time
            // any click happens, so exactly one button shows as selected.
            button.Click += (_, _) =>
            {
                state.Scale = value;
                foreach (var (v, b) in buttons) PaintScale(b, v == value);
            };
            // Initial paint reflects a prefilled value; with Scale 4, only button "4" is
            // highlighted.
            PaintScale(button, state.Scale == value);
            buttons.Add((value, button));
            row.Children.Add(button);
        }

        // The star column takes the free space, pushing the high legend to the right edge.
        var legend = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        legend.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        legend.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var low = new TextBlock { Text = lowLegend, Style = (Style)FindResource("HelperText") };
        var high = new TextBlock { Text = highLegend, Style = (Style)FindResource("HelperText") };
        Grid.SetColumn(high, 1);
        legend.Children.Add(low);
        legend.Children.Add(high);

        var stack = new StackPanel();
        stack.Children.Add(row);
        stack.Children.Add(legend);
        return stack;
    }

    /// <summary>
    /// Selected buttons use the orange brushes and bold text; the rest use input colours.
    /// </summary>
    private void PaintScale(Button button, bool selected)
    {
        button.Background = selected ? (Brush)FindResource("OrangeBrush") : (Brush)FindResource("InputBgBrush");
        button.Foreground = selected ? (Brush)FindResource("OrangeInkBrush") : (Brush)FindResource("TextPrimaryBrush");
        button.BorderBrush = selected ? (Brush)FindResource("OrangeBrush") : (Brush)FindResource("CardBorderBrush");
        button.BorderThickness = new Thickness(1);
        button.FontWeight = selected ? FontWeights.Bold : FontWeights.Normal;
    }

    private UIElement BuildSelect(ResponseValue state, List<string> options, bool multi)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var option in options)
        {
            var isSelected = state.Selected.Contains(option);
            if (multi)
            {
                var check = new CheckBox { Content = option, IsChecked = isSelected, Margin = new Thickness(0, 0, 0, 6), Foreground = (Brush)FindResource("TextPrimaryBrush") };
                // The Contains check keeps Selected free of duplicates if Checked fires again.
                check.Checked += (_, _) => { if (!state.Selected.Contains(option)) state.Selected.Add(option); };
                check.Unchecked += (_, _) => state.Selected.Remove(option);
                stack.Children.Add(check);
            }
            else
            {
                // The group name is derived from this question's ResponseValue, so its radio
                // buttons exclude each other without grouping with other questions.
                var radio = new RadioButton { Content = option, GroupName = "q" + state.GetHashCode(), IsChecked = isSelected, Margin = new Thickness(0, 0, 0, 6), Foreground = (Brush)FindResource("TextPrimaryBrush") };
                // Clearing first keeps at most one value in Selected for a single-select question.
                radio.Checked += (_, _) => { state.Selected.Clear(); state.Selected.Add(option); };
                stack.Children.Add(radio);
            }
        }
        return stack;
    }

    private void ShowBanner(string text, Brush tint)
    {
        BannerText.Text = text;
        Banner.Background = tint;
        Banner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Validation happens before the button is disabled, so a missing required answer leaves the
    /// button usable.
    /// </summary>
    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        var answers = new JsonArray();
        foreach (var question in questions)
        {
            // value stays null when no entry exists, and BuildAnswer then returns null.
            responses.TryGetValue(question.VersionId, out var value);
            var answer = BuildAnswer(question, value);
            if (answer == null && question.Required)
            {
                await DialogHost.Error("Required", $"Required: \"{question.Text}\"");
                return;
            }
            if (answer != null) answers.Add(answer);
        }

        var categoryNotes = new JsonObject();
        foreach (var (categoryId, box) in notes)
        {
            // Notes are trimmed; blank ones are omitted and the rest keyed by category id as a
            // string.
            var text = box.Text.Trim();
            if (text.Length > 0) categoryNotes[categoryId.ToString()] = text;
        }

        var payload = new JsonObject
        {
            ["cycle_id"] = cycleId,
            ["responses"] = answers,
            ["category_notes"] = categoryNotes
        };

        // The button stays disabled while the request is awaited, so it cannot be clicked again
        // meanwhile.
        SubmitButton.IsEnabled = false;
        SubmitButton.Content = "Submitting…";
        try
        {
            await session.Melratix.SubmitFeedbackAsync(payload);
            alreadySubmitted = true;
            ShowBanner("Thanks — your feedback was submitted. You can edit and re-submit any time while this cycle is active.", (Brush)FindResource("GreenSoftBrush"));
            SubmitButton.Content = "Update feedback";
        }
        catch (Exception ex)
        {
            ShowBanner(ex.Message.Length > 0 ? ex.Message : "Submit failed.", (Brush)FindResource("RedSoftBrush"));
            // On failure the label depends on whether any earlier submit (or the server flag)
            // succeeded.
            SubmitButton.Content = alreadySubmitted ? "Update feedback" : "Submit feedback";
        }
        finally
        {
            // Re-enabled on both success and failure.
            SubmitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns null for an unanswered question; for example, a multi_select with Selected ["A", "",
    /// "A"] becomes selected_values ["A"], while free text of only spaces yields null.
    /// </summary>
    private static JsonObject? BuildAnswer(QuestionMeta question, ResponseValue? value)
    {
        if (value == null) return null;
        switch (question.Type)
        {
            case "scale_1_5":
            case "nps_0_10":
                return value.Scale is { } scale ? new JsonObject { ["question_version_id"] = question.VersionId, ["scale_value"] = scale } : null;
            case "single_select":
            case "multi_select":
            {
                var selected = value.Selected.Where(v => v.Length > 0).Distinct().ToList();
                if (selected.Count == 0) return null;
                var arr = new JsonArray();
                foreach (var v in selected) arr.Add(v);
                return new JsonObject { ["question_version_id"] = question.VersionId, ["selected_values"] = arr };
            }
            case "free_text":
            {
                var text = value.Text.Trim();
                return text.Length == 0 ? null : new JsonObject { ["question_version_id"] = question.VersionId, ["text_value"] = text };
            }
            default:
                return null;
        }
    }
}
