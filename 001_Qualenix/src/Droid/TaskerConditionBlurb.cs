/*
 * Maps the Description text of each TaskerCondition to its value, filled once by the static
 * constructor. values hands out that same dictionary, whose order the edit activity relies on, and
 * byBlurb looks up a single entry.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace Qualenix.Droid
{
    class TaskerConditionBlurb
    {
        private static Dictionary<string, TaskerCondition> BLURB_TO_CONDITION = new Dictionary<string, TaskerCondition>();

        static TaskerConditionBlurb()
        {
            foreach (TaskerCondition cond in Enum.GetValues(typeof(TaskerCondition)))
            {
                Type type = cond.GetType();

                // Every member must carry a DescriptionAttribute, or attr is null and type
                // initialization fails; a repeated description keeps the later member.
                var attr = type.GetField(Enum.GetName(type, cond)).GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true)
                       .Cast<System.ComponentModel.DescriptionAttribute>().SingleOrDefault();

                BLURB_TO_CONDITION[attr.Description] = cond;
            }
        }

        public static Dictionary<string, TaskerCondition> values() { return BLURB_TO_CONDITION; }

        /// <summary>
        /// An unknown blurb throws KeyNotFoundException.
        /// </summary>
        public static TaskerCondition byBlurb(string blurb) { return BLURB_TO_CONDITION[blurb]; }
    }
}
