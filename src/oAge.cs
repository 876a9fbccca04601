/*
 * Serializable holder for an age split into whole years, months and days, each defaulting to 0 and
 * set without any range check.
 */
using System;

namespace framework_library
{
    [Serializable]
    public class oAge
    {
        private int _years = 0;
        public int years
        {
            get { return _years; }
            set { _years = value; }
        }

        private int _months = 0;
        public int months
        {
            get { return _months; }
            set { _months = value; }
        }

        private int _days = 0;
        public int days
        {
            get { return _days; }
            set { _days = value; }
        }

    }
}
