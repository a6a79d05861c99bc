/*
 * Wraps an APIException from an MDX query and, when its message matches a localized pattern, pulls
 * out the offending element name.
 */
using Pelbedex.TM1.API;
using System;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1.DB
{
    public class InvalidElementException : Exception
    {
        /// <summary>
        /// Shared by the constructor and IsInvalid, so both agree on what counts as an
        /// invalid-element message; group 1 must capture the element name.
        /// </summary>
        static Regex Regex = new Regex(Localization.Messages.Pq(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        IMDXQuery _query;
        string _element;

        public IMDXQuery Query { get { return _query; } private set { _query = value; } }
        public string InvalidElement { get { return _element; } private set { _element = value; } }

        public InvalidElementException(IMDXQuery query, APIException ex) : base(ex.Message, ex)
        {
            Query = query;

            var match = Regex.Match(ex.Message);

            // Without a match InvalidElement stays null.
            if (match.Success && match.Groups.Count > 1)
            {
                InvalidElement = match.Groups[1].Value;
            }
        }
        public static bool IsInvalid(APIException ex)
        {
            var match = Regex.Match(ex.Message);

            if (match.Success && match.Groups.Count > 1)
            {
                return true;
            }
            return false;
        }
    }
}
