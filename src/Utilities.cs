namespace BLSoft {
    public static class Utilities {
        /// <summary>
        /// The English ordinal: 1st, 2nd, 3rd, 4th, 11th, 12th, 13th, 21st.
        /// </summary>
        public static string ThIt(int number) {
            string suffix = "th";
            if (number % 100 < 11 || number % 100 > 13) {
                switch (number % 10) {
                    case 1: suffix = "st"; break;
                    case 2: suffix = "nd"; break;
                    case 3: suffix = "rd"; break;
                }
            }
            return number + suffix;
        }
    }
}
