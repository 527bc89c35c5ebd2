/*
 * Shows a website account's sharing relationships and lets the user search for, bind, pause,
 * resume, remove or leave members through a shared account session. Every server call goes through
 * Run, which allows only one request at a time and tags each request with a generation ticket, so
 * late or stale responses are dropped. Each time the busy or state flags change, the pane is
 * rebuilt from scratch and listeners are told through StateRendered. Changes are refused while an
 * invite-change lease is held or while MutationSafe returns false. If a change fails, the pane
 * re-reads the server state instead of sending the change again.
 */
using FontAwesome.WPF;
using Newtonsoft.Json.Linq;
using Renmenia.Globals;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Renmenia.Views
{
	internal sealed class WebsiteSharingPane : ScrollViewer, IDisposable
	{
		/// <summary>
		/// Receives null instead of the state once the pane is no longer current, plus the busy
		/// flag.
		/// </summary>
		internal event Action<JObject, bool> StateRendered;

		internal JObject CurrentState { get { return state; } }
		internal bool Failed { get { return failed; } }
		/// <summary>True while any asynchronous sharing I/O is in progress.</summary>
		internal bool Busy { get { return busy; } }

		private readonly string username;
		private readonly string accountId;
		private readonly string password;
		private readonly Func<bool> identityCurrent;
		/// <summary>
		/// Run checks this only for mutations, so reads still go ahead when it returns false.
		/// </summary>
		internal Func<bool> MutationSafe = delegate { return true; };
		private readonly WebsiteAccountSession session;
		private readonly StackPanel body = new StackPanel();
		/// <summary>
		/// One editor is reused across every re-render, so typed text survives when the pane is
		/// rebuilt.
		/// </summary>
		private readonly TextBox query = new TextBox { MinHeight = 44, MaxLength = 256, Style = (Style)Application.Current.FindResource("FormInput") };
		/// <summary>
		/// The trimmed query that produced the current matches, so a bind can detect that the text
		/// was edited since the search.
		/// </summary>
		private string searchValue = "";
		private JObject state;
		private JObject[] matches = new JObject[0];
		private bool busy;
		private bool disposed;
		private bool failed;
		private bool started;
		/// <summary>
		/// Each Run takes a ticket from this counter; Dispose also increments it, so any response
		/// whose ticket no longer matches is ignored.
		/// </summary>
		private int generation;
		/// <summary>
		/// Set to 1 while an invite-change lease is out; all changes and command buttons are
		/// blocked until it drops back to 0.
		/// </summary>
		private int invitationLease;
		private DateTime retryAt = DateTime.MinValue;

		internal WebsiteSharingPane(string username, string accountId, Func<bool> current)
		{
			this.username = username;
			this.accountId = accountId;
			identityCurrent = current;
			// Captured once so Current turns false if the global password later changes.
			password = Global.Password;
			Content = body;
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			session = WebsiteAccountSession.For(accountId, username, password,
				Global.AuthenticatedGuest, null, null);
			state = session.CachedState;
			// Loaded and StartAsync share the started flag, so the first refresh runs only once.
			Loaded += async (sender, args) =>
			{
				if (!started && !disposed)
				{
					started = true;
					await Refresh();
				}
			};
			// Draws the session's cached state right away, before any network read finishes.
			Render();
		}

		private bool Current { get { return !disposed && identityCurrent() && Global.Password == password; } }

		private Task<JObject> Send(string action, Dictionary<string, string> values = null)
		{
			return session.Send(action, values);
		}

		/// <summary>
		/// Rejects any state whose profile id differs from this account or whose role is not one of
		/// the three listed; the exception becomes a failure inside Run.
		/// </summary>
		private void Apply(JObject response)
		{
			var received = response["state"] as JObject;
			string[] roles = { "owner", "independent", "member" };
			if (received == null || (string)received["profile"]?["id"] != accountId
				|| !roles.Contains((string)received["role"]))
			{
				throw new InvalidOperationException("identity_changed");
			}
			state = received;
			matches = new JObject[0];
		}

		/// <summary>
		/// Returns without doing anything, and without notifying, when the pane is stale or busy,
		/// or when a mutation is blocked.
		/// </summary>
		private async Task Run(Func<Task<JObject>> request, Action<JObject> apply, bool mutation = false)
		{
			if (!Current || busy || (mutation && (Volatile.Read(ref invitationLease) != 0 || !MutationSafe())))
			{
				return;
			}
			busy = true;
			failed = false;
			int ticket = ++generation;
			Notify();
			try
			{
				var response = await request();
				// A response that arrives after Dispose, or after the identity or password
				// changed, is discarded unapplied.
				if (ticket != generation || !Current)
				{
					return;
				}
				apply(response);
			}
			catch (Exception exception)
			{
				FileLogger.Error("Sharing", mutation ? "Mutation unconfirmed; reconciling without replay" : "Read failed", exception);
				if (ticket != generation || !Current)
				{
					return;
				}
				failed = true;
				matches = new JObject[0];
				// The server may already have applied the change, so the state is re-read rather
				// than resent; failed is cleared only if that read applies.
				if (mutation)
				{
					try
					{
						var reconciled = await session.ReadState(true, false);
						if (ticket == generation && Current)
						{
							Apply(reconciled);
							failed = false;
						}
						return;
					}
					catch (Exception reconciliation)
					{
						// With state null, Render draws only the failure card and its refresh
						// button.
						state = null;
						FileLogger.Error("Sharing", "Reconciliation failed", reconciliation);
						return;
					}
				}
			}
			finally
			{
				// A superseded or stale run leaves busy and the display untouched.
				if (ticket == generation && Current)
				{
					busy = false;
					Notify();
				}
			}
		}

		internal async Task Refresh(bool reset = false)
		{
			// reset is passed as both flags of ReadState; the retry button uses true.
			await Run(() => session.ReadState(reset, reset), Apply);
		}

		private Task Mutate(string action, Dictionary<string, string> fields, bool success = false)
		{
			// Changes the caller's dictionary, which is why each button builds a new one.
			fields["account_id"] = accountId;
			return Run(() => Send(action, fields), response =>
			{
				Apply(response);
				if (success)
				{
					// Only shown after Apply has accepted the response.
					MessageBox.Show(Window.GetWindow(this), T("shared_success"), T("shared_success_title"),
						MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}, true);
		}

		private void Notify()
		{
			Render();
			StateRendered?.Invoke(Current ? state : null, busy);
		}

		private static string T(string key)
		{
			return UiText.Get("account_share_" + key);
		}

		private static TextBlock Text(string text)
		{
			return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 5, 0, 5), Foreground = System.Windows.Media.Brushes.Black };
		}

		private Button Command(string key, Func<Task> action, bool allowed = true)
		{
			var button = new Button
			{ HorizontalAlignment = HorizontalAlignment.Left, Width = 150, Content = T(key), MinHeight = 36, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 4, 8, 4) };
			// The click handler checks again, because the lease or busy state may have changed
			// after this button was drawn disabled or enabled.
			button.IsEnabled = Current && !failed && !busy && invitationLease == 0 && allowed;
			button.Click += async delegate
			{
				if (Current && !busy && invitationLease == 0)
				{
					await action();
				}
			};
			return button;
		}

		private void Card(params UIElement[] rows)
		{
			var stack = new StackPanel();
			foreach (var row in rows)
			{
				stack.Children.Add(row);
			}
			body.Children.Add(new Border
			{
				Child = stack,
				Padding = new Thickness(14),
				CornerRadius = new CornerRadius(14),
				Background = System.Windows.Media.Brushes.White,
				BorderBrush = new SolidColorBrush(Color.FromRgb(0xD7, 0xDB, 0xE1)),
				BorderThickness = new Thickness(1),
				Margin = new Thickness(0, 0, 0, 12)
			});
		}

		private Task SubscribeSeparately()
		{
			var dialog = new SubscriptionWindow { Owner = Window.GetWindow(this) };
			dialog.ShowDialog();
			return Task.CompletedTask;
		}

		private bool Confirm(string key, string detail)
		{
			return MessageBox.Show(Window.GetWindow(this), detail, T(key),
				MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
		}

		/// <summary>
		/// A missing profile yields only the newline.
		/// </summary>
		private static string Identity(JToken profile)
		{
			return (string)profile?["username"] + "\n" + (string)profile?["code"];
		}

		private void Render()
		{
			// Focus and caret position are saved because the editor is detached and the body
			// rebuilt below.
			bool queryFocused = query.IsKeyboardFocusWithin;
			int queryCaret = query.CaretIndex;
			// The long-lived editor also leaves the pane when details are refreshed.
			(query.Parent as Panel)?.Children.Remove(query);
			body.Children.Clear();
			if (busy)
			{
				body.Children.Add(new ImageAwesome { Icon = FontAwesomeIcon.Spinner, Spin = true, Width = 20, Height = 20, Foreground = System.Windows.Media.Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center });
			}
			if (failed)
			{
				var refreshButton = new Button { Content = T("refresh"), Width = 150, MinHeight = 36, HorizontalAlignment = HorizontalAlignment.Left };
				refreshButton.Click += async delegate { await Refresh(true); };
				Card(Text(UiText.Get("web_load_failed")), refreshButton);
			}
			if (busy && state == null)
			{
				var loadingRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(16, 24, 16, 24) };
				loadingRow.Children.Add(new ImageAwesome { Icon = FontAwesomeIcon.Spinner, Spin = true, Width = 20, Height = 20, Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 0, 10, 0) });
				loadingRow.Children.Add(Text(UiText.Get("native_share_loading")));
				body.Children.Add(loadingRow);
			}
			if (state == null || !Current)
			{
				return;
			}
			if ((string)state["role"] == "member")
			{
				// Shows "active" only when both the pool and this relation are enabled.
				Card(Text(T("owner")), Text(Identity(state["owner"])), Text(T((bool?)state["pool_enabled"] == true && (bool?)state["relation"]?["enabled"] == true ? "active" : "paused")));
				Card(Text(Usage(state["usage"])), Text(T("member_explanation")), Command("subscribe_separately", () => SubscribeSeparately()), Command("leave", async () =>
				{
					if (Confirm("leave", Identity(state["owner"])))
					{
						await Mutate("leave", new Dictionary<string, string> { ["relation_id"] = (string)state["relation"]?["id"], ["revision"] = (string)state["relation"]?["revision"] });
					}
				}));
				return;
			}
			if ((bool?)state["can_share"] == true)
			{
				query.ToolTip = T("combined_search");
				var searchRows = new List<UIElement> { Text(T("combined_search")), query,
					Command("search", async () =>
					{
						string searched = query.Text.Trim();
						if (searched.Length == 0)
						{
							return;
						}
						await Run(() => Send("lookup", new Dictionary<string, string> { ["account_id"] = accountId, ["query"] = searched }), found =>
						{
							var results = found["results"] as JArray;
							// More than 20 results, or no results array, is thrown as an error so
							// Run marks the pane failed.
							if (results == null || results.Count > 20)
							{
								throw new InvalidOperationException();
							}
							matches = results.Cast<JObject>().ToArray();
							searchValue = searched;
						});
					}) };
				// Captured per render, so each confirm button compares against the query that
				// produced its match.
				string expectedQuery = searchValue;
				foreach (var selected in matches)
				{
					searchRows.Add(Text(Identity(selected)));
					searchRows.Add(Command("confirm_bind", async () =>
					{
						// If the text was edited after the search, the stale matches are dropped
						// instead of binding.
						if (query.Text.Trim() != expectedQuery)
						{
							matches = new JObject[0];
							Render();
							return;
						}
						if (Confirm("confirm_bind", Identity(selected)))
						{
							await Mutate("add", new Dictionary<string, string>
							{ ["member_id"] = (string)selected["id"], ["confirmation"] = (string)selected["confirmation"], ["revision"] = (string)state["revision"] }, true);
						}
					}, (bool?)selected["can_bind"] == true));
				}
				Card(searchRows.ToArray());
			}
			var members = state["members"] as JArray ?? new JArray();
			var memberRows = new List<UIElement> { Text(T("members")) };
			if (members.Count == 0) memberRows.Add(Text(T("no_members")));
			foreach (var memberRef in members)
			{
				var member = (JObject)memberRef;
				bool enabled = (bool?)member["enabled"] == true;
				// Builds a new dictionary on every call, because Mutate writes account_id into it.
				Func<Dictionary<string, string>> fields = () => new Dictionary<string, string>
				{ ["relation_id"] = (string)member["relation_id"], ["revision"] = (string)member["revision"] };
				memberRows.Add(Text(Identity(member["account"]) + "\n" + T(enabled ? "active" : "paused")));
				var usageText = Text(Usage(member["usage"]));
				usageText.Foreground = System.Windows.Media.Brushes.RoyalBlue;
				memberRows.Add(usageText);
				// Sends "0" to pause an enabled member and "1" to resume a paused one.
				memberRows.Add(Command(enabled ? "pause" : "resume", () => { var values = fields(); values["enabled"] = enabled ? "0" : "1"; return Mutate("set_member_enabled", values); }));
				memberRows.Add(Command("remove", async () =>
				{
					if (Confirm("remove", Identity(member["account"])))
					{
						await Mutate("remove", fields());
					}
				}));
			}
			Card(memberRows.ToArray());
			if ((bool?)state["can_share"] != true)
			{
				Card(Text(T("free_unavailable")), Command("subscribe_separately", () => SubscribeSeparately()));
			}
			if (queryFocused)
			{
				query.Focus();
				query.CaretIndex = Math.Min(queryCaret, query.Text.Length);
			}
		}

		/// <summary>
		/// NumberStyles.None accepts digits only. For example, 1500000000 gives "1.50 GB", 2500000
		/// gives "2.50 MB", and unparsable input leaves the amount empty.
		/// </summary>
		internal static string Usage(JToken usage)
		{
			decimal bytes;
			if (!decimal.TryParse((string)usage?["bytes"], NumberStyles.None, CultureInfo.InvariantCulture, out bytes))
			{
				return UiText.Format("account_share_used_past_24_hours", "");
			}
			bool gigabytes = bytes >= 1000000000m;
			return UiText.Format("account_share_used_past_24_hours", (bytes / (gigabytes ? 1000000000m : 1000000m)).ToString("F2", CultureInfo.CurrentCulture) + (gigabytes ? " GB" : " MB"));
		}

		internal async Task StartAsync()
		{
			if (!started && !disposed)
			{
				started = true;
				await Refresh();
			}
		}
		internal Task RequireReauthenticationAsync() { return Refresh(true); }
		/// <summary>
		/// CompareExchange takes the lease only if it is 0, so a second caller or a member role
		/// gets an InviteFailure.
		/// </summary>
		internal Task<IDisposable> PrepareInviteChangeAsync()
		{
			if (!Current || busy || state == null || (string)state["role"] == "member"
				|| Interlocked.CompareExchange(ref invitationLease, 1, 0) != 0)
			{
				throw new Globals.NativeInvite.InviteFailure("membership_pending", 0);
			}
			// The release may come from a pool thread; the pane re-renders so the buttons drawn
			// disabled under the lease are enabled again.
			return Task.FromResult<IDisposable>(new Lease(() => { Interlocked.Exchange(ref invitationLease, 0); Dispatcher.BeginInvoke(new Action(() => { if (Current) Render(); })); }));
		}
		/// <summary>
		/// Tears the pane down as soon as the identity or password no longer matches.
		/// </summary>
		internal void UpdateSafety() { if (!Current) { Dispose(); } }

		public void Dispose()
		{
			// Repeated calls do nothing; the first call bumps the generation so in-flight runs
			// drop their results.
			if (disposed) return;
			disposed = true;
			generation++;
			state = null;
			matches = new JObject[0];
			body.Children.Clear();
		}

		private sealed class Lease : IDisposable
		{
			private Action release;
			internal Lease(Action action) { release = action; }
			public void Dispose()
			{
				// Exchange makes the release run at most once, even if Dispose is called again or
				// from two threads.
				Action action = Interlocked.Exchange(ref release, null);
				action?.Invoke();
			}
		}
	}
}
