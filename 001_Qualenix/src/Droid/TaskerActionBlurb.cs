/*
 * Maps the Description text of each TaskerAction to its value, built once in the static
 * constructor. values returns that shared dictionary and byBlurb looks up a single entry.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace Qualenix.Droid
{
	class TaskerActionBlurb
	{
		private static Dictionary<string, TaskerAction> BLURB_TO_ACTION = new Dictionary<string, TaskerAction>();

		static TaskerActionBlurb()
		{
		    foreach (TaskerAction act in Enum.GetValues(typeof(TaskerAction)))
		    {
		        Type type = act.GetType();

		        // Every member needs a DescriptionAttribute, because a missing one leaves attr
		        // null and the type initializer fails; for a repeated description the later member
		        // wins.
		        var attr = type.GetField(Enum.GetName(type, act)).GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true)
		               .Cast<System.ComponentModel.DescriptionAttribute>().SingleOrDefault();

		        BLURB_TO_ACTION[attr.Description] = act;
		    }
		}

		public static Dictionary<string, TaskerAction> values() { return BLURB_TO_ACTION; }

		public static TaskerAction byBlurb(string blurb) { return BLURB_TO_ACTION[blurb]; }
	}
}
