/*
 * Reads fields from strings whose items are separated by "::", picking an item by its zero-based
 * index. Escape and UnEscape return their input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace KAT500_Remote
{
    public static class Protocol
    {
        /// <summary>
        /// A separator is a colon that follows a non-colon and is followed by a colon. The second
        /// colon of that pair lands at the start of the next item and is removed on return. For
        /// "A::B::C" with key 1, the item builds up as ":B" and "B" is returned. A key past the
        /// last item returns ":".
        /// </summary>
        public static string GetItemByKey(string data, int key)
        {
            int curKey = 0;
            string curItem = "";

            // The trailing separator lets the final item be found by the same separator test as
            // the others.
            if (!data.EndsWith("::"))
            {
                data += "::";
            }

            for (int i = 0; i < data.Length; i++)
            {
                if (i - 1 >= 0)
                {
                    if (i + 1 < data.Length)
                    {
                        if (data[i] == ':' && data[i - 1] != ':' && data[i + 1] == ':')
                        {
                            if (key == curKey)
                            {
                                if (key > 0) { curItem = curItem.Remove(0, 1); }
                                return curItem;
                            }
                            curKey++;
                            curItem = "";
                        }
                        else
                        {
                            curItem += data[i].ToString();
                        }
                    }
                    else
                    {
                        curItem += data[i].ToString();
                    }
                }
                else
                {
                    curItem += data[i].ToString();
                }
            }

            return curItem;
        }

        public static string Escape(string data)
        {
            return data;
        }

        public static string UnEscape(string data)
        {
            return data;
        }

    }
}
