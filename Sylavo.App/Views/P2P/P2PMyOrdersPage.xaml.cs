/*
 * Shows the user's own orders from the P2P activity feed, filtered by whichever status tab is
 * checked. LoadAsync fetches the feed into the orders list, and Render filters that list and wraps
 * each order in a Row for the table. ShowNote swaps the table for a plain or error message. The
 * fields loading, error and cancelling are shared state that Render reads to decide what to show.
 * Cancelling an order marks its row, calls the cancel endpoint, then reloads the list. An auth
 * error at any point replaces the page with the connect page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Sylavo.App.Services;

namespace Sylavo.App.Views.P2P;

// My Orders — own maker orders, grouped by status.
public partial class P2PMyOrdersPage : UserControl
{
	private readonly AppSession session;
	private List<JsonObject> orders = new();
	private bool loading;
	private string? error;
	private string? cancelling;

	/// <summary>
	/// CANCEL_PENDING counts as open, so such rows still show their actions, but CanCancel is false
	/// for them.
	/// </summary>
	private static readonly HashSet<string> OpenStatuses = new() { "OPEN", "CANCEL_PENDING" };
	private static readonly HashSet<string> CancelledStatuses = new() { "CANCELLED", "EXPIRED", "CLOSED_TOO_SMALL" };
	private static readonly HashSet<string> FilledStatuses = new() { "FILLED" };

	/// <summary>
	/// View model for one table row. Every display value is read from the order JSON each time a
	/// binding asks for it.
	/// </summary>
	public sealed class Row
	{
		public required JsonObject Order { get; init; }
		public required string Cancelling { get; init; }
		public Thickness RowBorder { get; init; }
		public string Uuid => P2PFormat.Str(Order["orderUuid"]);
		private string Status => P2PFormat.Str(Order["status"]);
		private bool Open => OpenStatuses.Contains(Status);
		public string Price => P2PFormat.Usd(Order["priceUsd"]);
		public string Amount => P2PFormat.ZALNEVIA(Order["amountZALNEVIA"]);
		public string Remaining => P2PFormat.ZALNEVIA(Order["remainingZALNEVIA"]);
		/// <summary>
		/// The suffix appears only when the reserved amount is positive; otherwise the empty string
		/// makes the binding show nothing.
		/// </summary>
		public string Reserved => P2PFormat.Num(Order["reservedZALNEVIA"]) > 0 ? " (" + P2PFormat.ZALNEVIA(Order["reservedZALNEVIA"]) + " reserved)" : "";
		private double QueuedZALNEVIA => P2PFormat.Num(Order["queuedZALNEVIA"]);
		public string Queued
		{
			get
			{
				double queue = P2PFormat.Num(Order["queuePosition"]);
				return P2PFormat.ZALNEVIA(Order["queuedZALNEVIA"]) + " queued" + (queue > 0 ? $" · position {queue}" : "");
			}
		}
		public Visibility QueuedVisibility => QueuedZALNEVIA > 0 ? Visibility.Visible : Visibility.Collapsed;
		public string Shrunk => "↓ " + P2PFormat.ZALNEVIA(Order["shrunkZALNEVIA"]) + " sold by pool";
		public Visibility ShrunkVisibility => P2PFormat.Num(Order["shrunkZALNEVIA"]) > 0 ? Visibility.Visible : Visibility.Collapsed;
		/// <summary>
		/// An OPEN order with a positive queued amount and nothing on the book reads QUEUED. Other
		/// statuses replace only their first underscore, so CANCEL_PENDING becomes "CANCEL
		/// PENDING".
		/// </summary>
		public string StatusLabel => Status switch
		{
			"CLOSED_TOO_SMALL" => "Too small",
			"OPEN" when QueuedZALNEVIA > 0 && P2PFormat.Num(Order["onBookZALNEVIA"]) <= 0 => "QUEUED",
			_ => ReplaceFirst(Status, "_", " ")
		};
		public Brush PillFill => Open ? P2PFormat.GreenFill : P2PFormat.ClosedFill;
		public Brush PillText => Open ? P2PFormat.GreenText : P2PFormat.Muted;
		public string Expires => P2PFormat.Date(P2PFormat.Num(Order["expiresAt"]));
		public Visibility ActionsVisibility => Open ? Visibility.Visible : Visibility.Collapsed;
		/// <summary>
		/// Cancel is disabled for the row whose cancel request is in flight (Uuid equals
		/// Cancelling) and for orders already pending cancellation.
		/// </summary>
		public bool CanCancel => Cancelling != Uuid && Status != "CANCEL_PENDING";
		public Visibility CancellingVisibility => Cancelling == Uuid ? Visibility.Visible : Visibility.Collapsed;
		private static string ReplaceFirst(string value, string find, string with)
		{
			int index = value.IndexOf(find, StringComparison.Ordinal);
			// Example: ("A_B_C", "_", " ") gives "A B_C". When there is no match, the value is
			// returned unchanged.
			return index < 0 ? value : value[..index] + with + value[(index + find.Length)..];
		}
	}

	public P2PMyOrdersPage(AppSession session)
	{
		InitializeComponent();
		this.session = session;
		// The handler runs on every Loaded event, so the list is fetched again each time the page
		// is shown.
		Loaded += (_, _) => Load();
	}

	private async Task LoadAsync()
	{
		// Without a P2P session, the page is replaced by the connect page before any fetch.
		if (!session.P2p.HasSession) { session.Content.Replace(new P2PConnectPage(session)); return; }
		SetLoading(true);
		error = null;
		// On an auth error the catch returns before Render, but the finally still stops the
		// spinner.
		try
		{
			var activity = await session.P2p.MyActivityAsync() as JsonObject;
			// A missing feed or a missing orders array gives an empty list, and entries that are
			// not objects are dropped.
			orders = (activity?["orders"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
		}
		catch (P2pException ex) when (ex.IsAuthError) { session.Content.Replace(new P2PConnectPage(session)); return; }
		catch (Exception ex) { error = ex.Message; }
		finally { SetLoading(false); }
		Render();
	}

	private async void Load() => await LoadAsync();

	private void SetLoading(bool value)
	{
		loading = value;
		// While loading, the spinner turns once per second indefinitely. Passing null removes the
		// animation, which stops it.
		RefreshRotate.BeginAnimation(RotateTransform.AngleProperty, value
			? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
			: null);
		if (value) ShowNote("Loading…", false);
	}

	private void Render()
	{
		// Table is null until the XAML is initialised. While loading, the "Loading…" note stays
		// up; LoadAsync clears the flag before calling Render.
		if (Table is null || loading) return;
		if (error is not null) { ShowNote(error, true); return; }
		HashSet<string> statuses; string tabName;
		if (OpenTab.IsChecked == true) { statuses = OpenStatuses; tabName = "open"; }
		else if (CancelledTab.IsChecked == true) { statuses = CancelledStatuses; tabName = "cancelled"; }
		else { statuses = FilledStatuses; tabName = "filled"; }
		List<JsonObject> filtered = orders.Where(o => statuses.Contains(P2PFormat.Str(o["status"]))).ToList();
		if (filtered.Count == 0) { ShowNote("No " + tabName + " orders.", false); return; }
		Note.Visibility = Visibility.Collapsed;
		Table.Visibility = Visibility.Visible;
		// Every row gets a bottom border except the last, so three rows get 1, 1 and 0.
		Rows.ItemsSource = filtered
			.Select((o, i) => new Row { Order = o, Cancelling = cancelling!, RowBorder = new Thickness(0, 0, 0, i == filtered.Count - 1 ? 0 : 1) })
			.ToList();
	}

	private void ShowNote(string text, bool isError)
	{
		Table.Visibility = Visibility.Collapsed;
		Note.Visibility = Visibility.Visible;
		Note.Text = text;
		Note.Style = (Style)FindResource(isError ? "P2pNoteError" : "P2pNote");
	}

	private void OnTab(object sender, RoutedEventArgs e) => Render();

	/// <summary>
	/// Refresh is ignored while a load is running, so fetches never overlap.
	/// </summary>
	private void OnRefresh(object sender, RoutedEventArgs e) { if (!loading) Load(); }

	private async void OnCancel(object sender, RoutedEventArgs e)
	{
		// The button's Tag carries the order uuid.
		var uuid = (string)((FrameworkElement)sender).Tag;
		NoticeBanner.Visibility = Visibility.Collapsed;
		cancelling = uuid;
		// Re-rendering here shows the cancelling indicator on that row and disables its cancel
		// button.
		Render();
		try
		{
			await session.P2p.CancelOrderAsync(uuid);
			// The marker is cleared before the reload so the rows it rebuilds lose the indicator.
			// The finally clears it again and re-renders on the failure paths.
			cancelling = null;
			await LoadAsync();
		}
		catch (P2pException ex) when (ex.IsAuthError) { session.Content.Replace(new P2PConnectPage(session)); return; }
		catch (Exception ex) { NoticeText.Text = ex.Message; NoticeBanner.Visibility = Visibility.Visible; }
		finally { cancelling = null; Render(); }
	}

	private void OnNewOrder(object sender, RoutedEventArgs e) => session.Content.Navigate(new P2PSellPage(session, null));

	private void OnBack(object sender, RoutedEventArgs e) => session.Content.Back();
}
