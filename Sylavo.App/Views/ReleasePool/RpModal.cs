/*
 * Builds Release Pool modals in code and opens each through DialogHost as a centered card over a
 * dimmed backdrop. ShowViewAll lays out a grid with one column per ViewAllColumn, a status line
 * and a Previous/Next pager, opens the card, then loads page 1; each pager click moves the page
 * number and reloads. Rows reads a reply's result array and totalPages, and Render rebuilds the
 * grid with a header row above the data rows. ShowInfo places a fixed description in the same
 * card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Sylavo.App.Controls;
using Sylavo.App.Services;

namespace Sylavo.App.Views.ReleasePool;

/// <summary>One column of a "view all" table: its header and how a history row is shown in it.</summary>
public sealed record ViewAllColumn(string Header, Func<JsonNode, string> Cell);

/// <summary>Release Pool modals shown through <see cref="DialogHost"/>: the paged history tables and the info card.</summary>
public static class RpModal
{
    /// <summary>
    /// Rows asked for per page, passed to fetch with every page number.
    /// </summary>
    private const int PageSize = 10;

    /// <summary>
    /// A paged table over <paramref name="fetch"/> (page from 1, page size). The reply is a DLRL
    /// history page: its rows under "result" and the page count under "totalPages".
    /// </summary>
    public static void ShowViewAll(string title, IReadOnlyList<ViewAllColumn> columns,
                                   Func<int, int, Task<JsonNode?>> fetch)
    {
        var table = new Grid();
        // Equal star widths split the card's width evenly, one share per column.
        foreach (var _ in columns)
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var status = new TextBlock { Margin = new Thickness(0, 16, 0, 16), HorizontalAlignment = HorizontalAlignment.Center };
        status.SetResourceReference(TextBlock.ForegroundProperty, "RpMuted");
        var prev = new Button { Content = "Previous", Padding = new Thickness(12, 4, 12, 4) };
        var next = new Button { Content = "Next", Padding = new Thickness(12, 4, 12, 4) };
        var pageText = new TextBlock { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        var pager = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Children = { prev, pageText, next },
        };

        var body = new StackPanel();
        body.Children.Add(new ScrollViewer
        {
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel { Children = { table, status } },
        });
        body.Children.Add(pager);
        // The card opens before any reply arrives and shows Loading... until Load fills it.
        Show(title, body, 720);

        // page and request are captured by Load and both pager handlers, so they last as long as
        // the open modal.
        int page = 1;
        int request = 0;
        async Task Load()
        {
            // A reply for a page that is no longer wanted (a faster click followed) is dropped.
            int mine = ++request;
            // Both pager buttons are off during a load; the outcome then re-enables only those
            // that apply.
            prev.IsEnabled = next.IsEnabled = false;
            pageText.Text = "Page " + page;
            status.Text = "Loading...";
            status.Visibility = Visibility.Visible;
            try
            {
                var reply = await fetch(page, PageSize);
                if (mine != request) return;
                var (rows, pages) = Rows(reply);
                Render(table, columns, rows);
                // The status line doubles as the empty message, visible only when the page has no
                // rows.
                status.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                status.Text = "No records found.";
                // Math.Max keeps zero pages reading "Page 1 of 1"; Next is then off, since 1 < 0
                // is false.
                pageText.Text = $"Page {page} of {Math.Max(pages, 1)}";
                prev.IsEnabled = page > 1;
                // On page 2 of 3 both buttons are on; on page 3 of 3 Next is off.
                next.IsEnabled = page < pages;
            }
            catch (Exception ex)
            {
                if (mine != request) return;
                // The table drops to its header row, the error takes the status line, and Next
                // stays off, so only going back is possible.
                Render(table, columns, []);
                status.Text = ex.Message.Length > 0 ? ex.Message : "Failed to load records.";
                prev.IsEnabled = page > 1;
            }
        }
        prev.Click += async (_, _) => { page--; await Load(); };
        next.Click += async (_, _) => { page++; await Load(); };
        // Load handles its own failures, so the first load is started without awaiting.
        _ = Load();
    }

    /// <summary>What the Release Pool is, as the page lays it out.</summary>
    public static void ShowInfo()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Text = "ZALNEVIA is released in phases. Each phase opens categories, each with its own release "
                 + "percentage and schedule, and wallets eligible for a category can stake ZALNEVIA in it.\n\n"
                 + "Released ZALNEVIA is sold on the listed DEXs; the DEX distribution and the sold chart show "
                 + "where and how much. Your stakes, your share of the sales and your claimable rewards are "
                 + "under My Stakes.",
        };
        Show("About the Release Pool", text, 460);
    }

    /// <summary>Rows of a history reply and its page count.</summary>
    private static (List<JsonObject> Rows, int Pages) Rows(JsonNode? reply)
        => ((reply?["result"] as JsonArray ?? []).OfType<JsonObject>().ToList(), (int)DlrlFormat.Num(reply?["totalPages"]));

    /// <summary>
    /// Rebuilds from scratch: row 0 holds headers and rows 1 to n the data, so n data rows need n +
    /// 1 row definitions; an empty list leaves only the header row.
    /// </summary>
    private static void Render(Grid table, IReadOnlyList<ViewAllColumn> columns, List<JsonObject> rows)
    {
        table.Children.Clear();
        table.RowDefinitions.Clear();
        for (int r = 0; r <= rows.Count; r++)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < columns.Count; c++)
            {
                string text;
                if (r == 0) text = columns[c].Header;
                else
                {
                    // A row missing what a column reads shows a dash rather than closing the table.
                    try { text = columns[c].Cell(rows[r - 1]); }
                    catch { text = "—"; }
                }
                var cell = new TextBlock
                {
                    Text = text,
                    FontSize = 13,
                    FontWeight = r == 0 ? FontWeights.SemiBold : FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 8, 12, 8),
                };
                // Only headers take the muted brush; data cells inherit the card's foreground.
                if (r == 0) cell.SetResourceReference(TextBlock.ForegroundProperty, "RpMuted");
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                table.Children.Add(cell);
            }
        }
    }

    /// <summary>Opens a card with a title and close button over a dimmed backdrop.</summary>
    private static void Show(string title, UIElement content, double width)
    {
        var closeButton = new Button
        {
            Padding = new Thickness(4),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Content = new LucideIcon { Kind = "x", Width = 18, Height = 18 },
        };
        var titleText = new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(closeButton, Dock.Right);
        var card = new Border
        {
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(12),
            Child = new StackPanel
            {
                Children =
                {
                    new DockPanel { Margin = new Thickness(0, 0, 0, 16), Children = { closeButton, titleText } },
                    content,
                },
            },
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBgBrush");
        card.SetResourceReference(TextElement.ForegroundProperty, "TextPrimaryBrush");
        // Partly transparent black fills the whole area, dimming the page behind the centered
        // card.
        var backdrop = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)), Children = { card } };

        // Disposing the returned handle closes the modal; the close button and a backdrop click
        // both go through it.
        var handle = DialogHost.Open(backdrop);
        void Close() => handle.Dispose();
        closeButton.Click += (_, _) => Close();
        // A click on the backdrop closes; one on the card does not.
        backdrop.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == backdrop) Close(); };
    }
}
