/*
 * Editor for a Tasker/Locale setting: it lists the localized descriptions of all TaskerAction
 * values and returns the chosen one's enum name in the result intent. A tap stores the action and
 * finishes. Because Finish builds the result, leaving without a tap returns
 * START_QUALENIX_SERVICE.
 */
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.OS;
using Android.Util;
using Android.Widget;

namespace Qualenix.Droid
{
    [Activity(Name = "fr.lantadex.qualenix.TaskerEditActionActivity")]
    [IntentFilter(new string[] { "com.twofortyfouram.locale.intent.action.EDIT_SETTING" })]
    public class TaskerEditActionActivity : ListActivity
    {
        private TaskerAction? selectedAction = null;
        private const string TAG = "fr.lantadex.qualenix.TaskerEditActionActivity";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Log.Debug(TAG, "onCreate()");
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.list_view);

            // Forms and an App are created only if absent, before LocalizedStrings loads its
            // resources.
            if (!Xamarin.Forms.Forms.IsInitialized) Xamarin.Forms.Forms.Init(this, savedInstanceState);
            if (Xamarin.Forms.Application.Current == null) Xamarin.Forms.Application.SetCurrentApplication(new App("useless"));

            Strings.LocalizedStrings.LoadResources();

            var values = TaskerActionBlurb.values();
            var valuesContainer = new string[values.Count];
            int i = 0;

            // Each description doubles as the resource key for its localized label, and labels
            // follow the dictionary's enumeration order.
            foreach (KeyValuePair<string, TaskerAction> entry in values) valuesContainer[i++] = Strings.LocalizedStrings.Instance[entry.Key];

            var vListView = FindViewById(Android.Resource.Id.List) as ListView;
            if (vListView != null) vListView.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, valuesContainer);
        }

        protected override void OnListItemClick(ListView l, Android.Views.View v, int position, long id)
        {
            // The position maps back through that same enumeration order, which matches the list
            // built in OnCreate while the dictionary is unchanged.
            selectedAction = TaskerActionBlurb.values().ToList()[position].Value;

            Log.Debug(TAG, "onListItemClick() selectedAction: '{0}'", selectedAction);

            Finish();
        }

        public override void Finish()
        {
            Log.Debug(TAG, "finish()");

            // Without a tap selectedAction stays null, so the default action is returned. The
            // result is set before base.Finish so that it reaches the caller.
            var taskerReturnValue = selectedAction.HasValue ? System.Enum.GetName(typeof(TaskerAction), selectedAction) : System.Enum.GetName(typeof(TaskerAction), TaskerAction.START_QUALENIX_SERVICE);
            var intent = TaskerReceiver.buildResultIntent(this, taskerReturnValue);
            SetResult(Result.Ok, intent);

            base.Finish();
        }
    }
}
