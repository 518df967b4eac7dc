/*
 * Editor for a Tasker/Locale condition: it lists the localized descriptions of all TaskerCondition
 * values and returns the chosen one's enum name in the result intent. A tap stores the condition
 * and finishes. Because Finish builds the result, leaving without a tap returns IS_SERVER_RUNNING.
 */
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.OS;
using Android.Util;
using Android.Widget;

namespace Qualenix.Droid
{
    [Activity(Name = "fr.lantadex.qualenix.TaskerEditConditionActivity")]
    [IntentFilter(new string[] { "com.twofortyfouram.locale.intent.action.EDIT_CONDITION" })]
    public class TaskerEditConditionActivity : ListActivity
    {
        private TaskerCondition? selectedCondition = null;
        private const string TAG = "fr.lantadex.qualenix.TaskerEditConditionActivity";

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

            var values = TaskerConditionBlurb.values();
            var valuesContainer = new string[values.Count];
            int i = 0;

            // Each description is also the resource key of its localized label, and labels are
            // filled in dictionary enumeration order.
            foreach (KeyValuePair<string, TaskerCondition> entry in values) valuesContainer[i++] = Strings.LocalizedStrings.Instance[entry.Key];

            var vListView = FindViewById(Android.Resource.Id.List) as ListView;
            if (vListView != null) vListView.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, valuesContainer);
        }

        protected override void OnListItemClick(ListView l, Android.Views.View v, int position, long id)
        {
            // The row position indexes that same enumeration order, which matches the list from
            // OnCreate while the dictionary is unchanged.
            selectedCondition = TaskerConditionBlurb.values().ToList()[position].Value;

            Log.Debug(TAG, "onListItemClick() selectedCondition: '{0}'", selectedCondition);

            Finish();
        }

        public override void Finish()
        {
            Log.Debug(TAG, "finish()");

            // Without a tap selectedCondition stays null, so IS_SERVER_RUNNING is returned. The
            // result is set before base.Finish so that the caller receives it.
            var taskerReturnValue = selectedCondition.HasValue ? System.Enum.GetName(typeof(TaskerCondition), selectedCondition) : System.Enum.GetName(typeof(TaskerCondition), TaskerCondition.IS_SERVER_RUNNING);
            var intent = TaskerReceiver.buildResultIntent(this, taskerReturnValue);
            SetResult(Result.Ok, intent);

            base.Finish();
        }
    }
}
