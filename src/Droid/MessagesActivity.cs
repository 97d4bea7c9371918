/*
 * Shows the user's messages as a fragment. At view creation it fills the list from the local
 * database, then syncs with the server on start and on each pull-to-refresh or refresh tap. A sync
 * posts the IDs of locally stored messages and merges the returned messages into the list. The
 * loadData flag gates LoadScreen, so a sync runs on the first start and after an explicit refresh;
 * success, errors, missing network and forced logout clear it again. The list object tableItems is
 * shared with MessagesAdapter, so updates change it in place and then notify the adapter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Views;
using Android.Views.Animations;
using Android.Views.InputMethods;
using Android.Widget;
using RestSharp;

using Behaviors.Animations;
using Com.Materialsearchview;

using Newtonsoft.Json;

using ProjectHours.Shared;
using Android.Runtime;

using Message = ProjectHours.Shared.Message;

namespace ProjectHours.Droid
{
	public class MessagesActivity : Android.Support.V4.App.Fragment, MaterialSearchView.IOnQueryTextListener, MaterialSearchView.ISearchViewListener
	{
		/// <summary>
		/// Created once in OnCreate against the Global.ClientApi base address and reused for every
		/// sync request.
		/// </summary>
		private RestClient _client;

		/// <summary>
		/// Holds the handle of the most recent request started by GetMessagges.
		/// </summary>
		private RestRequestAsyncHandle rrah;

		private LinearLayout viewNoResult;

		public MaterialSearchView searchView;

		private ListView tableMessages;
		/// <summary>
		/// Replaced in OnCreateView by the database list; from then on the same object is handed to
		/// the adapter and must only be mutated, never reassigned.
		/// </summary>
		private List<Message> tableItems = new List<Message>();

		private SwipeRefreshLayout refresher;

		private MessagesAdapter adapter;

		private User user;

		private ImageView imgRefresh;
		private Animation rotation;

		/// <summary>
		/// True means the next LoadScreen call performs a server sync. It starts true so the first
		/// OnStart loads, and the refresh paths set it back to true.
		/// </summary>
		private bool loadData = true;

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			_client = new RestClient(Global.ClientApi);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate(Resource.Layout.row_messages, container, false);

			HasOptionsMenu = true;

			rotation = AnimationUtils.LoadAnimation(Activity, Resource.Animation.rotation);

			viewNoResult = view.FindViewById<LinearLayout>(Resource.Id.viewNoResult);
			view.FindViewById<TextView>(Resource.Id.textViewNoResult).Typeface = Typeface.CreateFromAsset(Activity.Assets, "fonts/Roboto-Medium.ttf");

			searchView = (Activity as AppCompatActivity).FindViewById<MaterialSearchView>(Resource.Id.messages_search_view);
			searchView.SetHint(Resources.GetText(Resource.String.messages_search));
			searchView.SetOnQueryTextListener(this);
			searchView.SetOnSearchViewListener(this);

		 	refresher = view.FindViewById<SwipeRefreshLayout>(Resource.Id.messagessrl);
			refresher.SetColorSchemeResources(Resource.Color.white);
			try
			{
				// Uses Java reflection to reach the refresh layout's private circle view and give
				// it a custom background. Any failure is caught so the screen still builds with
				// the default indicator.
				var circleViewField = refresher.Class.GetDeclaredField(name: "mCircleView");
				circleViewField.Accessible = true;
				ImageView progress = (ImageView)circleViewField.Get(refresher);
				progress.SetBackgroundResource(Resource.Drawable.material_drawable_progressbar);
			}
			catch (Exception e)
			{
				e.ToString();
			}
			refresher.Refresh += (sender, e) =>
			{
				imgRefresh.StartAnimation(rotation);
				// Setting loadData first is required, because LoadScreen returns at once when the
				// flag is false.
				loadData = true;
				LoadScreen();
			};

			tableMessages = view.FindViewById<ListView>(Resource.Id.messagesListView);

			tableMessages.ItemClick += (sender, e) =>
			{
				// Position indexes tableItems directly, which works because the adapter renders
				// the very same list.
				Message item = tableItems[e.Position];
				Intent intent = new Intent(Activity, typeof(DetailMessageActivity));
				intent.PutExtra("MessageID", item.MessageID);
				// Request code 1 brings the detail screen's result back to OnActivityResult, where
				// the opened message is marked read.
				StartActivityForResult(intent, 1);
				Activity.OverridePendingTransition(Resource.Animation.pull_in_right, Resource.Animation.hold);
			};
			tableMessages.ScrollStateChanged += (sender, e) =>
			{
			};
			// A null query loads the full stored list; OnQueryTextChange calls the same method
			// with the search text.
			tableItems = Database.GetMessages(null);
			adapter = new MessagesAdapter(Activity, tableItems);
			tableMessages.Adapter = adapter;

			if (tableItems.Count == 0)
			{
				tableMessages.Visibility = ViewStates.Gone;
				viewNoResult.Visibility = ViewStates.Visible;
			}
			else
			{
				tableMessages.Visibility = ViewStates.Visible;
				viewNoResult.Visibility = ViewStates.Gone;
			}

			return view;
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			inflater.Inflate(Resource.Menu.messages, menu);

			IMenuItem searchItem = menu.FindItem(Resource.Id.action_search);
			Drawable coloredDrawable = searchItem.Icon;
			// Mutate gives this icon its own drawable state, so the white tint does not spread to
			// other users of the same drawable.
			coloredDrawable.Mutate().SetColorFilter(Android.Graphics.Color.White, PorterDuff.Mode.SrcIn);
			searchItem.SetIcon(coloredDrawable);
			searchView.SetMenuItem(searchItem);

			IMenuItem item = menu.FindItem(Resource.Id.action_refresh);
			// The refresh item is replaced by a custom layout holding an ImageView, so the icon
			// can be spun with the rotation animation while a sync runs.
			item.SetActionView(Resource.Layout.action_refresh);
			imgRefresh = item.ActionView.FindViewById<ImageView>(Resource.Id.imgRefresh);
			imgRefresh.Click += (object sender, EventArgs e) =>
			{
				// A custom action view takes the click itself, so the tap is forwarded to
				// OnOptionsItemSelected to reach the same refresh code.
				OnOptionsItemSelected(item);
			};

			base.OnCreateOptionsMenu(menu, inflater);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Resource.Id.action_refresh:
				// Without a network only a toast appears; loadData and the spinner are left
				// untouched.
				if (!Global.NetworkAvailable(Activity))
				{
					Toast.MakeText(Activity, Resources.GetText(Resource.String.general_no_connection), ToastLength.Short).Show();
				}
				else
				{
					imgRefresh.StartAnimation(rotation);
					loadData = true;
					LoadScreen();
				}
				break;
			}
			return base.OnOptionsItemSelected(item);
		}

		public override void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			if (data == null)
			{
				return;
			}

			// A missing extra yields 0, and then nothing is marked read unless a message has ID 0.
			// The tab badge is refreshed in either case.
			int _messageID = data.GetIntExtra("MessageID", 0);

			Message message = tableItems.Find(x => x.MessageID == _messageID);

			if (message != null)
			{
				message.FlagRead = true;
				adapter.NotifyDataSetChanged();
			}

			(Activity as TabBarActivity).UpdateTabBadge();
		}

		public override void OnStart()
		{
			base.OnStart();

			// Runs on every start, but LoadScreen only syncs while loadData is true. Returning
			// from the detail screen therefore does not refetch.
			LoadScreen();
		}

		void LoadScreen()
		{
			if (!loadData)
			{
				return;
			}

			if (!Global.NetworkAvailable(Activity))
			{
				refresher.Refreshing = false;
				// The refresh icon only exists once the options menu has been created, which can
				// be after the first OnStart.
				if (imgRefresh != null)
				{
					imgRefresh.ClearAnimation();
				}
				loadData = false;
				return;
			}

			// The stored user supplies the worker number and token used for authentication in
			// GetMessagges.
			user = Database.GetUser();

			if (user == null)
			{
				ShowError(Resources.GetText(Resource.String.error_retrieving_user));
				return;
			}

			// Passes the ID of the first (newest) list entry, or -1 when the list is empty.
			GetMessagges(tableItems.Count == 0 ? -1 : tableItems[0].MessageID, false);
		}

		void GetMessagges(int lastMessageID, bool more)
		{
			if (imgRefresh != null)
			{
				imgRefresh.StartAnimation(rotation);
			}

			// The request is built and sent off the UI thread. Every UI change in the reply is
			// sent back through RunOnUiThread, either directly or via ShowError.
			ThreadPool.QueueUserWorkItem(state =>
			{
				RestRequest request = new RestRequest("api/app/messages/", RestSharp.Method.POST)
				{
					RequestFormat = DataFormat.Json
				};

				SyncMessagesUp syncMessagesUp = new SyncMessagesUp();
				syncMessagesUp.Auth = new AuthenticationRequest
				{
					WorkerNumber = user.WorkerNumber,
					Token = user.Token
				};
				// The server receives every message ID already held locally.
				syncMessagesUp.MessagesIDs = Database.GetMessagesIDs();

				string body = JsonConvert.SerializeObject(syncMessagesUp);

				request.AddParameter("application/json", body, ParameterType.RequestBody);

				try
				{
					rrah = _client.ExecuteAsync(request, response =>
					{
						// Once the user has left, the fragment is detached and there is no screen
						// to show the reply on.
						if (Activity == null)
						{
							return;
						}

						if (response.StatusCode == HttpStatusCode.OK)
						{
							SyncMessagesDown list = JsonConvert.DeserializeObject<SyncMessagesDown>(response.Content);
							// The status is upper-cased before matching, so "ok" and "OK" take the
							// same branch. A status other than the listed ones leaves the list and
							// the spinner unchanged.
							switch (list.Auth.Status.ToUpper())
							{
								case "OK":
								Activity.RunOnUiThread(() =>
								{
									// sortedItems starts as the same object as tableItems. ToList
									// then makes a new sorted copy, so clearing tableItems
									// afterwards does not empty the source being copied.
									List<Message> sortedItems = tableItems;
									sortedItems.AddRange(list.Messages);
									// Sorts newest date first and breaks ties by the higher ID:
									// two messages with equal dates and IDs 7 and 9 end up as 9,
									// then 7.
									sortedItems = sortedItems.OrderByDescending(x => x.MessageDate).ThenByDescending(x => x.MessageID).ToList();
									tableItems.Clear();
									tableItems.AddRange(sortedItems);
									adapter.NotifyDataSetChanged();
									if (tableItems.Count == 0)
									{
										tableMessages.Visibility = ViewStates.Gone;
										viewNoResult.Visibility = ViewStates.Visible;
									}
									else
									{
										tableMessages.Visibility = ViewStates.Visible;
										viewNoResult.Visibility = ViewStates.Gone;
									}
									refresher.Refreshing = false;
									if (imgRefresh != null)
									{
										imgRefresh.ClearAnimation();
									}
									loadData = false;

									// Only the newly received messages are saved; the ones already
									// in the list came from the database.
									Database.SaveMessages(list.Messages);

									(Activity as TabBarActivity).UpdateTabBadge();
								});
								break;
								// A KO status logs and shows the message; ShowError stops the
								// refresh indicator and clears loadData.
								case "KO":
								System.Console.WriteLine("*** ERROR MESSAGES API GET MESSAGES: " + list.Auth.Message);
								ShowError(list.Auth.Message);
								break;

								case "INVALID_TOKEN":
								case "INVALID_USER":
								// Forzar logout
								Activity.RunOnUiThread(() =>
								{
									// The dialog cannot be cancelled, so the only way on is the
									// button that wipes local data and signs out.
									Android.Support.V7.App.AlertDialog.Builder alert = new Android.Support.V7.App.AlertDialog.Builder(Activity)
										.SetTitle(Resources.GetText(Resource.String.error_title))
										.SetMessage(list.Auth.Message)
										.SetCancelable(false)
										.SetPositiveButton("OK", (object e2, DialogClickEventArgs a) =>
										{
											//DESTRUIRE DATOS LOCAL
											Database.DestroyData();

											Database.LogoutUser();

											AlarmRemover.OnRemove(Activity);

											Intent loginIntent = new Intent(Activity, typeof(LoginActivity));
											// These flags start login in a fresh task and clear
											// the existing one, so Back cannot return to this
											// screen after logout.
											loginIntent.SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask | ActivityFlags.ClearTop);
											StartActivity(loginIntent);
											Activity.Finish();

											Activity.OverridePendingTransition(Resource.Drawable.push_right_in, Resource.Drawable.push_right_out);
										});

									alert.Show();
									refresher.Refreshing = false;
									if (imgRefresh != null)
									{
										imgRefresh.ClearAnimation();
									}
									loadData = false;
								});
								break;
							}
						}
						else
						{
							// A status code of 0 means no HTTP reply arrived, so the message shows
							// RestSharp's response status and error text instead of the body.
							if (response.StatusCode == 0) // No response
							{
								ShowError(Resources.GetText(Resource.String.retrieving_data) + "\n" + Resources.GetString(Resource.String.error_info, response.ResponseStatus.ToString(), response.ErrorMessage));
								System.Console.WriteLine("*** ERROR MESSAGES API GET MESSAGES: " + response.ResponseStatus.ToString() + " - " + response.ErrorMessage);
							}
							else
							{
								ShowError(Resources.GetText(Resource.String.retrieving_data) + "\n" + Resources.GetString(Resource.String.error_info, response.StatusCode.ToString(), response.Content));
								System.Console.WriteLine("*** ERROR MESSAGES API GET MESSAGES: " + response.StatusCode.ToString() + " - " + response.Content);
							}
						}
					});
				}
				catch (Exception e)
				{
					// Only exceptions raised while starting the request land here; failures inside
					// the reply callback are handled by the branches above.
					ShowError(Resources.GetText(Resource.String.communication_error) + "\n" + Resources.GetString(Resource.String.communication_error_info, e.Message));
					System.Console.WriteLine("*** ERROR MESSAGES API GET MESSAGES TRY/CATCH: " + e.Message);
				}
			});
		}

		#region MaterialSearchView.IOnQueryTextListener implementation

		public bool OnQueryTextChange(string p0)
		{
			// Clears and refills the same list object in place, so the adapter sees the filtered
			// results without being replaced.
			tableItems.Clear();
			tableItems.AddRange(Database.GetMessages(p0));
			adapter.NotifyDataSetChanged();
			if (tableItems.Count == 0)
			{
				tableMessages.Visibility = ViewStates.Gone;
				viewNoResult.Visibility = ViewStates.Visible;
			}
			else
			{
				tableMessages.Visibility = ViewStates.Visible;
				viewNoResult.Visibility = ViewStates.Gone;
			}
			return true;
		}

		public bool OnQueryTextSubmit(string p0)
		{
			InputMethodManager imm = (InputMethodManager)Activity.GetSystemService(Context.InputMethodService);
			// Submitting only hides the keyboard and drops focus, because filtering already
			// happens on each text change.
			imm.HideSoftInputFromWindow(searchView.WindowToken, HideSoftInputFlags.None);
			searchView.ClearFocus();
			return true;
		}
		#endregion

		#region MaterialSearchView.ISearchViewListener implementation

		public void OnSearchViewClosed()
		{
		}

		public void OnSearchViewShown()
		{
			// Clears any suggestion list each time the search view opens.
			searchView.SetSuggestions(null);
		}
		#endregion

		/// <summary>
		/// Can be called from the worker thread, so all UI work is posted to the UI thread. It also
		/// stops both refresh indicators and clears loadData, so a later start does not resync on
		/// its own.
		/// </summary>
		void ShowError(string message)
		{
			Activity.RunOnUiThread(() =>
			{
				Alert.PresentOKAlert(Resources.GetText(Resource.String.error_title), message, Activity);
				refresher.Refreshing = false;
				if (imgRefresh != null)
				{
					imgRefresh.ClearAnimation();
				}
				loadData = false;
			});
		}

		#region Adapters

		class MessagesAdapter : BaseAdapter<Message>
		{
			Activity context;
			List<Message> items;

			public MessagesAdapter(Activity context, List<Message> items) : base()
			{
				this.context = context;
				this.items = items;
			}

			public override long GetItemId(int position)
			{
				// The row position is used as the item ID.
				return position;
			}

			public override Message this[int position]
			{
				get
				{
					return items[position];
				}
			}

			public override int Count
			{
				get
				{
					return items.Count;
				}
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// Reuses a recycled row when its Tag holds a holder; otherwise it inflates a new
				// row and caches its child views in the Tag.
				MyViewHolder holder = null;
				View view = convertView;

				if (view != null)
				{
					holder = view.Tag as MyViewHolder;
				}

				if (holder == null)
				{
					holder = new MyViewHolder();
					view = context.LayoutInflater.Inflate(Resource.Layout.list_item_notification, null);
					holder.Dot = view.FindViewById<LinearLayout>(Resource.Id.statusCircleView);
					holder.Title = view.FindViewById<TextView>(Resource.Id.mileageTextView);
					holder.Date = view.FindViewById<TextView>(Resource.Id.dateTextView);
					holder.Description = view.FindViewById<TextView>(Resource.Id.locationTextView);
					view.Tag = holder;
				}

				// Read messages keep the dot's space but hide it, so titles stay aligned with
				// unread rows.
				if (items[position].FlagRead)
				{
					holder.Dot.Visibility = ViewStates.Invisible;
				}
				else
				{
					GradientDrawable gb1 = (GradientDrawable)holder.Dot.Background;
					gb1.SetColor((int)Colors.ConvertToColorDROID(Colors.MinorColor));
					holder.Dot.Visibility = ViewStates.Visible;
				}

				holder.Title.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/Roboto-Medium.ttf");
				holder.Title.Text = items[position].MessageTitle;

				// The "g" pattern gives the general short date and short time in the app's
				// configured culture.
				holder.Date.Text = items[position].MessageDate.ToString("g", new System.Globalization.CultureInfo(Global.AppCulture));
				holder.Description.Text = items[position].MessageDescription;

				return view;
			}

			string ConvertHtmlToPlainText(string text)
			{
				// Turns HTML into plain text in this order: decode entities, collapse non-word
				// runs between tags to "><", turn br tags into newlines, then strip the remaining
				// tags. For example, "a<br/>b" becomes "a", a newline and "b".
				var regexBlockElements = new Regex(@"<(br|BR)\s{0,1}\/{0,1}>", RegexOptions.Multiline);
				var regexStripTags = new Regex(@"<[^>]*(>|$)", RegexOptions.Multiline);
				var regexWhiteSpace = new Regex(@"(>|$)(\W|\n|\r)+<", RegexOptions.Multiline);
				text = WebUtility.HtmlDecode(text);
				text = regexWhiteSpace.Replace(text, "><");
				text = regexBlockElements.Replace(text, System.Environment.NewLine);
				text = regexStripTags.Replace(text, string.Empty);
				return text;
			}
		}

		/// <summary>
		/// Derives from Java.Lang.Object so it can be stored in a View's Tag.
		/// </summary>
		class MyViewHolder : Java.Lang.Object
		{
			public LinearLayout Dot { get; set; }
			public TextView Title { get; set; }
			public TextView Date { get; set; }
			public TextView Description { get; set; }
		}
		#endregion
	}
}
