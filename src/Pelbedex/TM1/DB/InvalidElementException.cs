/*
 * Wraps an API error whose message reports a missing element, keeping the query and taking the
 * element name from the message text; IsInvalid applies the same pattern so callers can test an
 * error before wrapping it.
 */
using System;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.DB
{
    public class InvalidElementException : Exception
    {
        private static readonly Regex InvalidElementRegex = new Regex(@"Element '(.*)' does not exist in", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public IMDXQuery Query { get; private set; }

        private string _invalidElement;

        public string InvalidElement
        {
            get { return _invalidElement; }
            private set { _invalidElement = value; }
        }

        public InvalidElementException(IMDXQuery query, API.APIException ex) : base(ex.Message, ex)
        {
            Query = query;

            // A message such as Element 'Jan' does not exist in dimension Month gives
            // InvalidElement Jan; without a match it stays null.
            var result = InvalidElementRegex.Match(ex.Message);
            if (result.Success && result.Groups.Count > 1)
            {
                InvalidElement = result.Groups[1].Value;
            }
        }

        public static bool IsInvalid(API.APIException ex)
        {
            var result = InvalidElementRegex.Match(ex.Message);
            return result.Success && result.Groups.Count > 1;
        }
    }
}
