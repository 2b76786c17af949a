/*
 * Provides static helpers for filtering and comparing arrays, lists and sequences, validating
 * names, joining strings and hashing credentials. CheckName combines the name rules in order: it
 * rejects empty names first, then names that fail IsPosixName, then names already held by a
 * Principal in the given collection, each with its own exception type. The helpers keep no shared
 * state.
 */
using System;
using System.Windows;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using NationalInstruments.Security.Authentication.Client;

namespace JallaVik
{
    public static class Utils
    {
#region IEnumerable Utilities
        public static bool IsPosixChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '$' || c == '.';
        }

        public static bool IsPosixName(string name)
        {
            // Assumes a non-empty name, since an empty string throws here; this is why CheckName
            // tests for empty before calling this method.
            if (!char.IsLetter(name[0]))
                return false;
            for (int i = 1; i < name.Length; i++)
                if (!IsPosixChar(name[i]))
                    return false;
            return true;
        }

        public static T[] ArraySubtract<T>(T[] array1, T[] array2, IEqualityComparer<T> comparer)
        {
            if (array2 == null || array2.Length == 0)
                return array1.Clone() as T[];
            // The result is sized for the worst case and trimmed after the loop, keeping the
            // original order, so [1,2,2,3] minus [2] gives [1,3].
            T[] res = new T[array1.Length];
            int count = 0;
            foreach (T element in array1)
                if (!array2.Contains(element, comparer))
                    res[count++] = element;
            Array.Resize(ref res, count);
            return res;
        }

        public static bool IEnumerableEquals<T>(IEnumerable<T> e1, IEnumerable<T> e2, Comparison<T> comparer)
        {
            if (e1.Count() != e2.Count())
                return false;
            foreach (T a in e1)
            {
                int i = 0;
                foreach (T b in e2)
                {
                    if (comparer(a, b) == 0) break;
                    ++i;
                }
                // The counter reaches the count only when the inner loop never broke, meaning a
                // had no match in e2. Matches are not paired off, so [1,1,2] and [1,2,2] compare
                // equal.
                if (i == e2.Count())
                    return false;
            }
            return true;
        }

        public static void ListRemove<T>(List<T> list, T t, IEqualityComparer<T> comparer)
        {
            int i = 0;
            // The index only advances when nothing was removed, so adjacent matches such as [x,x]
            // are both removed.
            while (i < list.Count)
                if (comparer.Equals(list[i], t))
                    list.RemoveAt(i);
                else
                    ++i;
        }
#endregion
#region Name Checking
        public class EmptyNameException : Exception
        {
            public EmptyNameException() { }
        }

        public class IllegalNameException : Exception
        {
            public IllegalNameException() { }
        }

        public class DuplicateNameException : Exception
        {
            public DuplicateNameException() { }
        }

        public static void CheckName<T>(string name, IEnumerable<T> collection) where T : Principal
        {
            if (string.IsNullOrEmpty(name))
                throw new EmptyNameException();
            if (!IsPosixName(name))
                throw new IllegalNameException();
            // The duplicate test ignores case, so "Admin" clashes with an existing "admin".
            if (collection.Where(c => StringComparer.InvariantCultureIgnoreCase.Compare(name, c.Name) == 0).Count() != 0)
                throw new DuplicateNameException();
        }
#endregion
#region String Helpers
        public static string GetCSVStr(List<string> list)
        {
            string res = "";
            int i = 0;
            foreach (string item in list)
            {
                res += item;
                // A separator follows every item but the last, so ["a","b"] gives "a, b", and an
                // empty list gives "".
                if (i++ < list.Count - 1)
                    res += ", ";
            }
            return res;
        }
#endregion
#region Password Helpers
        private static readonly string kHexChars = "0123456789abcdef";
        public static string GetDigestAuthHash(string username, string password)
        {
            string strReturn = "";
            byte[] res = new MD5Managed().ComputeHash(
                Encoding.UTF8.GetBytes(username + ":NIAuth:" + password));
            foreach (byte b in res)
            {
                // Each byte becomes two lowercase hex digits, high nibble first, so 0xAB appends
                // "ab".
                strReturn += kHexChars[(b >> 4) & 0xF];
                strReturn += kHexChars[b & 0xF];
            }
            return strReturn;
        }
#endregion
    }
}
