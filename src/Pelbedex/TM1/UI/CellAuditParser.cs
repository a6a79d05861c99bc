/*
 * Classifies a spreadsheet formula and extracts the cube, dimension members, subset, alias and
 * attribute arguments its call refers to, flagging argument-count mismatches and dimensions a call
 * never names. Parse receives the raw argument texts and their evaluated values from the caller,
 * picks a branch from the type FunctionHelper.CheckFormulaType reports, and falls back to the
 * static MetadataUdf table, matched on the formula's prefix, for types with no branch of their
 * own. FindNestedUdfCalls runs a quote-aware, parenthesis-counting scan for calls to the listed
 * names, drops the call that makes up the whole formula, and returns only calls that no other
 * found call encloses. Both lookup tables are static and read-only, so calls share no mutable
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbedex.TM1.UDF;

namespace Pelbedex.TM1.UI
{
    public class CellAuditMember
    {
        public string Dimension { get; set; }

        public string Hierarchy { get; set; }

        public string Name { get; set; }

        public string Reference { get; set; }

        public string HierarchyReference { get; set; }

        public bool IsDefaultMember { get; set; }

        public bool IsElementIndex { get; set; }

        public bool IsSubsetName { get; set; }

        /// <summary>
        /// Shows the hierarchy only when it differs from the dimension, ignoring whitespace and
        /// case. A null Dimension is compared as Constants.NULL so the comparison never sees null.
        /// Example: Dimension "Region" with Hierarchy "Re gion" shows "Region", while Hierarchy
        /// "Geo" shows "Region", Constants.COLON, then "Geo".
        /// </summary>
        public string DimensionDisplay
        {
            get
            {
                if (String.IsNullOrEmpty(Hierarchy) || String.Equals(MemberHelper.RemoveWhiteSpace(Hierarchy), MemberHelper.RemoveWhiteSpace(Dimension ?? Constants.NULL), StringComparison.OrdinalIgnoreCase))
                {
                    return Dimension;
                }
                return Dimension + Constants.COLON + Hierarchy;
            }
        }
    }

    public class CellAuditParseResult
    {
        /// <summary>
        /// Stays NONE only when the formula type check reports NONE; Parse overwrites it first
        /// thing.
        /// </summary>
        public FunctionType FunctionType { get; set; } = FunctionType.NONE;

        public InstanceName InstanceCube { get; set; }

        public List<CellAuditMember> Members { get; set; } = new List<CellAuditMember>();

        public List<string> MissingDimensions { get; set; } = new List<string>();

        /// <summary>
        /// Null when the argument count fits the function; otherwise a formatted message quoting
        /// the expected and actual counts.
        /// </summary>
        public string ParameterCountWarning { get; set; }

        public string SubsetName { get; set; }

        public string AliasName { get; set; }

        public string AttributeName { get; set; }

        public MetadataUdf MetadataUdf { get; set; }
    }

    public class MetadataUdf
    {
        public string Name { get; set; }

        public bool IsCubeReference { get; set; }

        /// <summary>
        /// Positions in the call's argument list. Position 0 is the argument Parse reads as
        /// InstanceCube, so these point past it.
        /// </summary>
        public int[] ElementParameters { get; set; } = new int[] { };

        /// <summary>
        /// A value of -1 means the function has no such argument; the same holds for
        /// SubsetParameter and AliasParameter.
        /// </summary>
        public int IndexParameter { get; set; } = -1;

        public int SubsetParameter { get; set; } = -1;

        public int AliasParameter { get; set; } = -1;

        public int MinParameters { get; set; }

        public int MaxParameters { get; set; }

        /// <summary>
        /// True for cube-reference entries too, although Parse adds no members for those.
        /// </summary>
        public bool HasMembers => ElementParameters.Length > 0 || IndexParameter >= 0 || SubsetParameter >= 0 || IsCubeReference;
    }

    public class NestedUdfCall
    {
        public FunctionType FunctionType { get; set; }

        public string FunctionName { get; set; }

        public string Fragment { get; set; }

        public int Start { get; set; }

        /// <summary>
        /// Exclusive end. Example: Start 3 with Fragment "G(1)" (length 4) gives End 7.
        /// </summary>
        public int End => Start + Fragment.Length;
    }

    public static class CellAuditParser
    {
        #region Nested UDFs

        /// <summary>
        /// Matched case-insensitively, and only when '(' directly follows the name, so one name
        /// being a prefix of another cannot cause a false match.
        /// </summary>
        private static readonly string[] NestedUdfNames = new[]
        {
            Localization.Messages.FT(), Localization.Messages.FM(), Localization.Messages.FN(), Localization.Messages.Lv(),
            Localization.Messages.FO(), Localization.Messages.Fo(), Localization.Messages.Fn(), Localization.Messages.Fp(),
            Localization.Messages.Fq(), Localization.Messages.Fr(), Localization.Messages.Fs(), Localization.Messages.LW(),
            Localization.Messages.Lw(), Localization.Messages.LX(), Localization.Messages.Lx(), Localization.Messages.LY(),
            Localization.Messages.Ly(), Localization.Messages.LZ(), Localization.Messages.Lz(), Localization.Messages.lA(),
            Localization.Messages.la(), Localization.Messages.lB(), Localization.Messages.lb(), Localization.Messages.lC(),
            Localization.Messages.lc(), Localization.Messages.lD(), Localization.Messages.ld(), Localization.Messages.lE(),
            Localization.Messages.le()
        };

        #endregion

        #region Metadata UDFs

        /// <summary>
        /// Searched in order by MatchMetadataUdf, and the first entry whose prefix fits wins. Min
        /// and Max give the accepted argument count; the element, index, subset and alias indices
        /// say which arguments Parse turns into members or an alias.
        /// </summary>
        private static readonly MetadataUdf[] metadataUdfs = new[]
        {
            new MetadataUdf { Name = Localization.Messages.JC(), MinParameters = 1, MaxParameters = 1 },
            new MetadataUdf { Name = Localization.Messages.Jd(), MinParameters = 1, MaxParameters = 1 },
            new MetadataUdf { Name = Localization.Messages.Je(), MinParameters = 1, MaxParameters = 1 },
            new MetadataUdf { Name = Localization.Messages.Jc(), MinParameters = 2, MaxParameters = 2, ElementParameters = new[] { 1 } },
            new MetadataUdf { Name = Localization.Messages.JE(), MinParameters = 2, MaxParameters = 2, ElementParameters = new[] { 1 } },
            new MetadataUdf { Name = Localization.Messages.JF(), MinParameters = 2, MaxParameters = 2, ElementParameters = new[] { 1 } },
            new MetadataUdf { Name = Localization.Messages.Jh(), MinParameters = 2, MaxParameters = 2, ElementParameters = new[] { 1 } },
            new MetadataUdf { Name = Localization.Messages.JJ(), MinParameters = 2, MaxParameters = 2, ElementParameters = new[] { 1 } },
            new MetadataUdf { Name = Localization.Messages.Ji(), MinParameters = 2, MaxParameters = 2, ElementParameters = new[] { 1 } },
            new MetadataUdf { Name = Localization.Messages.JG(), MinParameters = 2, MaxParameters = 2, ElementParameters = new[] { 1 } },
            new MetadataUdf { Name = Localization.Messages.JI(), MinParameters = 3, MaxParameters = 3, ElementParameters = new[] { 1 } },
            new MetadataUdf { Name = Localization.Messages.Jf(), MinParameters = 3, MaxParameters = 3, ElementParameters = new[] { 1 } },
            new MetadataUdf { Name = Localization.Messages.Jg(), MinParameters = 3, MaxParameters = 3, ElementParameters = new[] { 1, 2 } },
            new MetadataUdf { Name = Localization.Messages.JH(), MinParameters = 3, MaxParameters = 3, ElementParameters = new[] { 1, 2 } },
            new MetadataUdf { Name = Localization.Messages.Jj(), MinParameters = 3, MaxParameters = 3, ElementParameters = new[] { 1, 2 } },
            new MetadataUdf { Name = Localization.Messages.JD(), MinParameters = 2, MaxParameters = 3, IndexParameter = 1, AliasParameter = 2 },
            new MetadataUdf { Name = Localization.Messages.JL(), MinParameters = 2, MaxParameters = 2, SubsetParameter = 1 },
            new MetadataUdf { Name = Localization.Messages.Jl(), MinParameters = 2, MaxParameters = 2, IsCubeReference = true, IndexParameter = 1 }
        };

        #endregion

        public static MetadataUdf MatchMetadataUdf(string formula)
        {
            // Null or empty formulas match nothing instead of throwing in StartsWith.
            if (String.IsNullOrEmpty(formula))
            {
                return null;
            }

            foreach (MetadataUdf udf in metadataUdfs)
            {
                // The prefix is "=" plus the name plus "(" with no whitespace allowed, so the
                // formula must begin exactly with the call.
                if (formula.StartsWith(Constants.EQUAL + udf.Name + Constants.OPEN_PARENTHESIS, StringComparison.OrdinalIgnoreCase))
                {
                    return udf;
                }
            }
            return null;
        }

        public static List<NestedUdfCall> FindNestedUdfCalls(string formula)
        {
            List<NestedUdfCall> calls = FindCalls(formula);

            // Removes surrounding whitespace and one leading "=" so the whole-formula text can be
            // compared with fragments, which never include "=".
            string rootExpression = formula == null ? null : formula.Trim();
            if (!String.IsNullOrEmpty(rootExpression) && rootExpression.StartsWith(Constants.EQUAL))
            {
                rootExpression = rootExpression.Substring(1).Trim();
            }
            // Drops the call that makes up the entire formula, e.g. "F(G(1))" for "=F(G(1))". Only
            // the arguments of that top-level call are then reported.
            calls.RemoveAll(call => String.Equals(call.Fragment, rootExpression, StringComparison.OrdinalIgnoreCase));

            List<NestedUdfCall> innermost = new List<NestedUdfCall>();
            // Quadratic in the number of calls, which stays small for cell formulas.
            foreach (NestedUdfCall call in calls)
            {
                bool hasNested = false;
                foreach (NestedUdfCall other in calls)
                {
                    // Marks the call as enclosed when another call starts strictly before it and
                    // ends at or after its end. Example: for "=1+F(G(1))" with both names listed,
                    // F spans 2 to 9 and G spans 4 to 8, so G is dropped and F is kept.
                    if (other != call && call.Start > other.Start && call.End <= other.End)
                    {
                        hasNested = true;
                        break;
                    }
                }
                if (!hasNested)
                {
                    innermost.Add(call);
                }
            }

            return innermost;
        }

        /// <summary>
        /// Walks the expression once, skipping string literals, and records every listed name
        /// followed by "(" together with its balanced-parenthesis fragment and start index. Nested
        /// calls are recorded as well as the outer ones.
        /// </summary>
        private static List<NestedUdfCall> FindCalls(string expression)
        {
            List<NestedUdfCall> results = new List<NestedUdfCall>();
            if (String.IsNullOrEmpty(expression))
            {
                return results;
            }

            int i = 0;
            while (i < expression.Length)
            {
                char c = expression[i];
                // Skipping quoted text keeps names inside string literals from being read as
                // calls.
                if (c == '"')
                {
                    i = SkipQuotedString(expression, i);
                    continue;
                }
                // A name may only start at a letter that does not continue an identifier. For
                // example, "XF(" never matches a name "F" because 'X' precedes it.
                if (!Char.IsLetter(c) || (i > 0 && IsIdentifierChar(expression[i - 1])))
                {
                    i++;
                    continue;
                }

                string matchedName = null;
                foreach (string name in NestedUdfNames)
                {
                    // The length test keeps the '(' lookup inside the string. String.Compare then
                    // checks the name in place without allocating a substring.
                    if (i + name.Length < expression.Length
                        && String.Compare(expression, i, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) == 0
                        && expression[i + name.Length] == '(')
                    {
                        matchedName = name;
                        break;
                    }
                }
                if (matchedName == null)
                {
                    i++;
                    continue;
                }

                // Passes the index of the '(' so the depth count starts on it.
                int close = FindMatchingClose(expression, i + matchedName.Length);
                // Unbalanced calls get -1 and are left out, but scanning still continues.
                if (close > 0)
                {
                    // Example: "F(G(1))" at i 0 with close 6 gives a fragment of length 7, the
                    // whole call.
                    string fragment = expression.Substring(i, close - i + 1);
                    results.Add(new NestedUdfCall
                    {
                        FunctionType = FunctionHelper.CheckFormulaType(fragment),
                        FunctionName = matchedName.ToUpperInvariant(),
                        Fragment = fragment,
                        Start = i
                    });
                }
                // Advances only past the name and '(' rather than to the closing parenthesis, so
                // calls inside this call's arguments are still found.
                i += matchedName.Length + 1;
            }
            return results;
        }

        private static bool IsIdentifierChar(char c)
        {
            return Char.IsLetterOrDigit(c) || c == '_' || c == '.';
        }

        /// <summary>
        /// Returns the index just after the closing quote, treating a doubled quote as an escaped
        /// quote inside the literal. Example: for "a""b"x starting at 0, index 3 and 4 are skipped
        /// as a pair and 6 is returned. An unterminated literal returns the string length, which
        /// ends the callers' loops.
        /// </summary>
        private static int SkipQuotedString(string expression, int start)
        {
            int i = start + 1;
            while (i < expression.Length)
            {
                if (expression[i] == '"')
                {
                    if (i + 1 < expression.Length && expression[i + 1] == '"')
                    {
                        i += 2;
                        continue;
                    }
                    return i + 1;
                }
                i++;
            }
            return i;
        }

        /// <summary>
        /// Depth starts at 0 and the first character is the '(' itself, so returning at depth 0
        /// gives its matching ')'. Example: "F(G(1))" from 1 rises to 2 at index 3, falls to 1 at 5
        /// and returns 6. Parentheses inside quotes are ignored, and -1 means no match before the
        /// end.
        /// </summary>
        private static int FindMatchingClose(string expression, int openIndex)
        {
            int depth = 0;
            int i = openIndex;
            while (i < expression.Length)
            {
                char c = expression[i];
                if (c == '"')
                {
                    i = SkipQuotedString(expression, i);
                    continue;
                }
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
                i++;
            }
            return -1;
        }

        public static CellAuditParseResult Parse(string formula, List<string> parameters, List<string> parametersEvaluated, string[] cubeDimensions)
        {
            CellAuditParseResult result = new CellAuditParseResult
            {
                FunctionType = FunctionHelper.CheckFormulaType(formula)
            };

            // These four types take one argument before the cube name, so the cube sits at index
            // 1; every other type reads it at index 0.
            int cubeIndex = (result.FunctionType == FunctionType.DBS || result.FunctionType == FunctionType.DBSW || result.FunctionType == FunctionType.DBSS || result.FunctionType == FunctionType.DBSA)
                ? 1 : 0;

            // With no evaluated cube argument, only FunctionType is filled in.
            if (parametersEvaluated == null || parametersEvaluated.Count <= cubeIndex)
            {
                return result;
            }

            result.InstanceCube = InstanceName.Split(parametersEvaluated[cubeIndex]);

            if (result.FunctionType == FunctionType.DBR
                || result.FunctionType == FunctionType.DBRW
                || result.FunctionType == FunctionType.DBS
                || result.FunctionType == FunctionType.DBSW
                || result.FunctionType == FunctionType.DBSS)
            {
                // Element arguments follow the cube and map by position onto cubeDimensions.
                int firstElementParameter = cubeIndex + 1;
                // Example: a DBRW call against a 3-dimension cube expects 1 + 3 = 4 arguments, so
                // 5 arguments produce a warning formatted with 4 and 5.
                if (cubeDimensions != null && cubeDimensions.Length != (parameters.Count - firstElementParameter))
                {
                    result.ParameterCountWarning = String.Format(Constants.MESSAGE_UDF_PARAMETERS_ELEMENT, cubeDimensions.Length + firstElementParameter, parameters.Count);
                }

                // Without a dimension list there is one member per remaining argument. With one,
                // there is one per dimension, and dimensions that have no argument get null text.
                int memberCount = cubeDimensions == null ? parameters.Count - firstElementParameter : cubeDimensions.Length;

                for (int i = 0; i < memberCount; i++)
                {
                    string dimension = cubeDimensions != null && i < cubeDimensions.Length ? cubeDimensions[i] : null;
                    string parameter = (i + firstElementParameter) < parameters.Count ? parameters[i + firstElementParameter] : null;
                    string evaluated = (i + firstElementParameter) < parametersEvaluated.Count ? parametersEvaluated[i + firstElementParameter] : null;

                    // An empty or missing value still adds a row, so every dimension appears in
                    // the result even when nothing was passed for it.
                    if (String.IsNullOrEmpty(evaluated))
                    {
                        result.Members.Add(new CellAuditMember
                        {
                            Dimension = dimension,
                            Hierarchy = dimension,
                            Name = evaluated,
                            Reference = parameter
                        });
                        continue;
                    }

                    // One argument can name several members. A single part is an element in the
                    // dimension's own hierarchy, and two parts are hierarchy then element.
                    foreach (string member in FunctionHelper.SplitMembers(evaluated))
                    {
                        string[] parts = FunctionHelper.SplitHierarchyElement(member);
                        result.Members.Add(new CellAuditMember
                        {
                            Dimension = dimension,
                            Hierarchy = parts.Length == 1 ? dimension : parts[0],
                            Name = parts.Length == 1 ? parts[0] : parts[1],
                            Reference = parameter
                        });
                    }
                }
            }
            else if (result.FunctionType == FunctionType.DBH || result.FunctionType == FunctionType.DBHW)
            {
                // Arguments after the first come in dimension/element pairs. Example: 4 arguments
                // leave 3 after the first, an odd count, so the warning quotes 3.
                if ((parameters.Count - 1) % 2 != 0)
                {
                    result.ParameterCountWarning = String.Format(Constants.MESSAGE_UDF_PARAMETERS_ATTRIBUTE, parameters.Count - 1);
                }

                // Steps two at a time from index 1, and the i + 1 bound skips a trailing unpaired
                // argument.
                for (int i = 1; i + 1 < parametersEvaluated.Count; i = i + 2)
                {
                    // "Dim" yields Dimension and Hierarchy both "Dim", while "Dim:H" yields
                    // Dimension "Dim" and Hierarchy "H".
                    string[] hierarchyElement = parametersEvaluated[i].Split(new[] { Constants.COLON }, StringSplitOptions.None);
                    CellAuditMember member = new CellAuditMember
                    {
                        Dimension = hierarchyElement[0],
                        Hierarchy = hierarchyElement.Length == 1 ? hierarchyElement[0] : hierarchyElement[1],
                        HierarchyReference = i < parameters.Count ? parameters[i] : null,
                        Name = parametersEvaluated[i + 1],
                        Reference = (i + 1) < parameters.Count ? parameters[i + 1] : null
                    };
                    result.Members.Add(member);
                }

                if (cubeDimensions != null)
                {
                    foreach (string dimension in cubeDimensions)
                    {
                        string normalizedDimension = MemberHelper.RemoveWhiteSpace(dimension);
                        // A cube dimension counts as covered when any pair names it, ignoring
                        // whitespace and case; otherwise it is reported in its original spelling.
                        if (!result.Members.Any(member => String.Equals(MemberHelper.RemoveWhiteSpace(member.Dimension ?? Constants.NULL), normalizedDimension, StringComparison.OrdinalIgnoreCase)))
                        {
                            result.MissingDimensions.Add(dimension);
                        }
                    }
                }
            }
            else if (result.FunctionType == FunctionType.SUBNM)
            {
                // Three or four arguments are accepted.
                if (parameters.Count < 3 || parameters.Count > 4)
                {
                    result.ParameterCountWarning = String.Format(Constants.MESSAGE_UDF_PARAMETERS_SUBSET, parameters.Count);
                }

                // For this type the index 0 argument is read as the dimension. A three-part name
                // supplies its ID as the hierarchy; otherwise the hierarchy equals the dimension.
                if (result.InstanceCube != null && !result.InstanceCube.IsInvalid)
                {
                    string dimension = result.InstanceCube.Name;
                    string hierarchy = result.InstanceCube.Has3Parts ? result.InstanceCube.ID : result.InstanceCube.Name;

                    CellAuditMember member = new CellAuditMember
                    {
                        Dimension = dimension,
                        Hierarchy = hierarchy
                    };
                    // Index 2 holds the element, index 1 the subset and index 3 the optional
                    // alias; each is read only if present.
                    if (parametersEvaluated.Count > 2)
                    {
                        member.Name = parametersEvaluated[2];
                    }
                    if (parameters.Count > 2)
                    {
                        member.Reference = parameters[2];
                    }
                    result.Members.Add(member);
                }

                if (parametersEvaluated.Count > 1)
                {
                    result.SubsetName = parametersEvaluated[1];
                }
                if (parametersEvaluated.Count > 3)
                {
                    result.AliasName = parametersEvaluated[3];
                }
            }
            else if (result.FunctionType == FunctionType.DBRA || result.FunctionType == FunctionType.DBSA)
            {
                // Expects exactly the cube, element and attribute after any leading argument: 3
                // arguments for DBRA and 4 for DBSA.
                if (parameters.Count != (cubeIndex + 3))
                {
                    result.ParameterCountWarning = String.Format(Constants.MESSAGE_UDF_PARAMETERS_ELEMENT, cubeIndex + 3, parameters.Count);
                }

                if (result.InstanceCube != null && !result.InstanceCube.IsInvalid)
                {
                    string dimension = result.InstanceCube.Name;
                    string hierarchy = result.InstanceCube.Has3Parts ? result.InstanceCube.ID : result.InstanceCube.Name;

                    CellAuditMember member = new CellAuditMember
                    {
                        Dimension = dimension,
                        Hierarchy = hierarchy
                    };
                    // The element follows the cube and the attribute name follows the element.
                    if (parametersEvaluated.Count > cubeIndex + 1)
                    {
                        member.Name = parametersEvaluated[cubeIndex + 1];
                    }
                    if (parameters.Count > cubeIndex + 1)
                    {
                        member.Reference = parameters[cubeIndex + 1];
                    }
                    result.Members.Add(member);
                }

                if (parametersEvaluated.Count > cubeIndex + 2)
                {
                    result.AttributeName = parametersEvaluated[cubeIndex + 2];
                }
            }
            else
            {
                // Every remaining type relies on the table. An unmatched formula leaves the result
                // with only its type and cube.
                MetadataUdf metadataUdf = MatchMetadataUdf(formula);
                if (metadataUdf != null)
                {
                    result.MetadataUdf = metadataUdf;

                    if (parameters.Count < metadataUdf.MinParameters || parameters.Count > metadataUdf.MaxParameters)
                    {
                        // A fixed count gets the exact-count message; a span such as 2 to 3 gets
                        // the range message.
                        result.ParameterCountWarning = metadataUdf.MinParameters == metadataUdf.MaxParameters
                            ? String.Format(Constants.MESSAGE_UDF_PARAMETERS_ELEMENT, metadataUdf.MinParameters, parameters.Count)
                            : String.Format(Constants.MESSAGE_UDF_PARAMETERS_RANGE, metadataUdf.MinParameters, metadataUdf.MaxParameters, parameters.Count);
                    }

                    // Cube-reference entries add no members. All other members take their
                    // dimension and hierarchy from the index 0 argument.
                    if (result.InstanceCube != null && !result.InstanceCube.IsInvalid && !metadataUdf.IsCubeReference)
                    {
                        string dimension = result.InstanceCube.Name;
                        string hierarchy = result.InstanceCube.Has3Parts ? result.InstanceCube.ID : result.InstanceCube.Name;

                        // Each listed position adds a member, with null text when the call passes
                        // too few arguments.
                        foreach (int parameterIndex in metadataUdf.ElementParameters)
                        {
                            result.Members.Add(new CellAuditMember
                            {
                                Dimension = dimension,
                                Hierarchy = hierarchy,
                                Name = parametersEvaluated.Count > parameterIndex ? parametersEvaluated[parameterIndex] : null,
                                Reference = parameters.Count > parameterIndex ? parameters[parameterIndex] : null
                            });
                        }
                        if (metadataUdf.IndexParameter >= 0)
                        {
                            result.Members.Add(new CellAuditMember
                            {
                                Dimension = dimension,
                                Hierarchy = hierarchy,
                                Name = parametersEvaluated.Count > metadataUdf.IndexParameter ? parametersEvaluated[metadataUdf.IndexParameter] : null,
                                Reference = parameters.Count > metadataUdf.IndexParameter ? parameters[metadataUdf.IndexParameter] : null,
                                IsElementIndex = true
                            });
                        }
                        if (metadataUdf.SubsetParameter >= 0)
                        {
                            result.Members.Add(new CellAuditMember
                            {
                                Dimension = dimension,
                                Hierarchy = hierarchy,
                                Name = parametersEvaluated.Count > metadataUdf.SubsetParameter ? parametersEvaluated[metadataUdf.SubsetParameter] : null,
                                Reference = parameters.Count > metadataUdf.SubsetParameter ? parameters[metadataUdf.SubsetParameter] : null,
                                IsSubsetName = true
                            });
                        }
                        // An alias is recorded only when that argument exists and evaluates to
                        // non-empty text.
                        if (metadataUdf.AliasParameter >= 0
                            && parametersEvaluated.Count > metadataUdf.AliasParameter
                            && !String.IsNullOrEmpty(parametersEvaluated[metadataUdf.AliasParameter]))
                        {
                            result.AliasName = parametersEvaluated[metadataUdf.AliasParameter];
                        }
                    }
                }
            }

            return result;
        }
    }
}
