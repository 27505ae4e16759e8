/*
 * List of integers that serves as the managed form of the accessori data array; the constructors
 * mirror those of List<int>, and ToString prints one element per line.
 */
namespace Ixvera.IFace.Accessori
{
    using System.Collections.Generic;
    using System.Text;

    public class Data : List<int>
    {
        public Data() : base()
        {
        }

        public Data(IEnumerable<int> collection) : base(collection)
        {
        }

        public Data(int capacity) : base(capacity)
        {
        }

        /// <summary>
        /// Example: elements 3 and 7 give "3", a newline, then "7", with no trailing newline; an
        /// empty list gives an empty string.
        /// </summary>
        public override string ToString()
        {
            bool TheFirst = true;
            StringBuilder TheReturnValue = new StringBuilder();
            foreach (int TheElement in this)
            {
                if (TheFirst == true)
                {
                    TheFirst = false;
                }
                else
                {
                    TheReturnValue.AppendLine();
                }

                TheReturnValue.Append(TheElement.ToString());
            }
            return TheReturnValue.ToString();
        }
    }
}
