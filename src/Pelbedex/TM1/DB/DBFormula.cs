/*
 * Models one cube-cell formula as a request: a tuple of members for a cube in a named instance, an
 * ID used for matching, and a result slot that callers can await. The static factories build the
 * tuple in one of two ways: by position against the cube's dimension list, or from explicit
 * dimension and element pairs. They then derive the ID from the lowercased instance and cube plus
 * the joined members. Equality and hashing use that ID alone, so cells that address the same
 * members count as one request. Whatever completes a formula sets Result and TCS together, because
 * WaitForResult polls Result while GetResult awaits TCS.
 */
using Pelbedex.TM1.API;
using Pelbedex.TM1.AF;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Pelbedex.TM1.DB
{
    public class DBFormula : IEquatable<DBFormula>, IDB, IRptItem
    {
        private string cubeKey;
        /// <summary>
        /// Matches ¿ followed by digits; removeSpecialChars keeps the ¿ and drops the digits, so
        /// "a¿12" becomes "a¿".
        /// </summary>
        private static Regex removeTempMemberRegex = new Regex("¿(\\d+)");

        /// <summary>
        /// Duplicate formulas that share this one's answer; DBRWResultMapper copies Result into
        /// each of them and completes their TCS.
        /// </summary>
        public List<DBFormula> Others { get; set; }

        public ExcelCell Cell { get; set; }

        public Microsoft.Office.Interop.Excel.Worksheet Worksheet { get; set; }

        public string Instance { get; set; }

        public string Cube { get; set; }

        public IMember[] Tuple { get; set; }

        public string ID { get; set; }

        /// <summary>
        /// Set by the factories when any element string begins with ¿.
        /// </summary>
        public bool ContainsTempMember { get; set; }

        /// <summary>
        /// Built on first read by concatenating Instance, Cube and each member's
        /// HierarchyExpression with no separators, then cached. Later changes to those properties
        /// leave it unchanged, and Copy carries the cached value over.
        /// </summary>
        public string CubeKey
        {
            get
            {
                if (this.cubeKey == null)
                {
                    var sb = new StringBuilder(200);

                    sb.Append(this.Instance);

                    sb.Append(this.Cube);

                    foreach (var item in this.Tuple)
                    {
                        sb.Append(item.HierarchyExpression);
                    }

                    this.cubeKey = sb.ToString(); ;
                }

                return this.cubeKey;
            }
        }

        public string Index { get; set; }


        public object Result { get; set; }

        public object Value { get; set; }

        /// <summary>
        /// A null Result counts as not ready; DBRWResultMapper turns null cell values into 0, so an
        /// empty returned cell still completes.
        /// </summary>
        public bool HasResult => Result != null;

        /// <summary>
        /// Created with the object, so each instance has its own pending task; it completes once,
        /// and later TrySetResult calls are ignored.
        /// </summary>
        public TaskCompletionSource<object> TCS { get; set; } = new TaskCompletionSource<object>();

        public Task<object> GetResult()
        {
            return TCS.Task;
        }

        /// <summary>
        /// True when at least one tuple member reports IsCustomRollup, stopping at the first match;
        /// Tuple must already be set.
        /// </summary>
        public bool IsCustomRollup
        {
            get
            {
                bool isCustomRollup = false;

                foreach (IMember item in this.Tuple)
                {
                    if (item.IsCustomRollup)
                    {
                        isCustomRollup = true;
                        break;
                    }
                }
                return isCustomRollup;
            }
        }

        public DBFormula()
        {
        }

        /// <summary>
        /// Only the instance|cube# prefix of the ID passes through here; member text is joined
        /// unchanged.
        /// </summary>
        private static string removeSpecialChars(string str)
        {
            return removeTempMemberRegex.Replace(str, "¿");
        }

        /// <summary>
        /// Positional form: element j belongs to the cube's j-th dimension, so elements may not be
        /// longer than the cube's dimension count.
        /// </summary>
        public static DBFormula FromDBR(string instance, string cube, string[] elements)
        {
            var db = new DBFormula();

            db.Instance = instance;

            db.Cube = cube;

            // The instance must know the cube by this name; dims is filled in the order
            // CubeDimensions yields.
            var inst = Instances.Current[instance];

            var dims = new string[inst.Cubes[cube].DimensionCount];
            var i = 0;

            foreach (var dim in inst.CubeDimensions(cube))
            {
                dims[i] = dim;
                i++;
            }

            var members = new List<Member>();

            for (int j = 0; j < elements.Length; j++)
            {
                // One element string can expand to several members, all tagged with the same
                // position j and dimension.
                var splitMembers = FunctionHelper.SplitMembers(elements[j]);

                if (elements[j].StartsWith("¿"))
                {
                    db.ContainsTempMember = true;
                }

                foreach (var singleMember in splitMembers)
                {
                    var parts = FunctionHelper.SplitHierarchyElement(singleMember);

                    // With one part, the dimension name is reused as the hierarchy; with two
                    // parts, the first is the hierarchy and the second the element. For example,
                    // in dimension D a single part x gives (j, D, D, x).
                    var member = new Member(j, dims[j], parts.Length == 1 ? dims[j] : parts[0], parts.Length == 1 ? parts[0] : parts[1]);

                    members.Add(member);
                }
            }

            db.Tuple = members.ToArray();

            var sb = new StringBuilder(100);
            sb.Append(removeSpecialChars(instance + "|" + cube + "#").ToLowerInvariant());
            sb.Append(string.Join("|", members));


            db.ID = sb.ToString();
            return db;
        }

        /// <summary>
        /// Same parsing as the positional FromDBR, but also records the sheet cell the formula came
        /// from.
        /// </summary>
        public static DBFormula FromDBR(ExcelCell cell, string instance, string cube, string[] elements)
        {
            var db = new DBFormula();

            db.Cell = cell;

            db.Instance = instance;

            db.Cube = cube;

            var inst = Instances.Current[instance];

            var dims = new string[inst.Cubes[cube].DimensionCount];
            var i = 0;

            foreach (var dim in inst.CubeDimensions(cube))
            {
                dims[i] = dim;
                i++;
            }

            var members = new List<Member>();

            for (int j = 0; j < elements.Length; j++)
            {
                var splitMembers = FunctionHelper.SplitMembers(elements[j]);

                if (elements[j].StartsWith("¿"))
                {
                    db.ContainsTempMember = true;
                }

                foreach (var singleMember in splitMembers)
                {
                    var parts = FunctionHelper.SplitHierarchyElement(singleMember);

                    var member = new Member(j, dims[j], parts.Length == 1 ? dims[j] : parts[0], parts.Length == 1 ? parts[0] : parts[1]);

                    members.Add(member);
                }
            }

            db.Tuple = members.ToArray();

            var sb = new StringBuilder(100);
            sb.Append(removeSpecialChars(instance + "|" + cube + "#").ToLowerInvariant());
            sb.Append(string.Join("|", members));


            db.ID = sb.ToString();
            return db;
        }

        /// <summary>
        /// Pair form: each even position holds a dimension name or "dimension|hierarchy", and the
        /// next odd position holds the element, so the array length must be even.
        /// </summary>
        public static DBFormula FromDBH(ExcelCell cell, string instance, string cube, string[] elements)
        {
            var db = new DBFormula();

            db.Instance = instance;

            db.Cell = cell;

            db.Cube = cube;

            var inst = Instances.Current[instance];

            var members = new List<Member>();

            for (var j = 0; j < elements.Length; j++)
            {
                // Checked on every entry, so a ¿ at the start of either a dimension entry or an
                // element name sets the flag.
                if (elements[j].StartsWith("¿"))
                {
                    db.ContainsTempMember = true;
                }

                // Only even indices create members, and j (0, 2, 4…) is passed as the position
                // rather than the pair number. For example, {"A","x","B|H","y"} yields (0, A, A,
                // x) and (2, B, H, y).
                if (j % 2 == 0)
                {
                    var dimNames = elements[j].Split(new string[] { "|" }, StringSplitOptions.None);
                    var member = new Member(j, dimNames[0], dimNames.Length == 1 ? dimNames[0] : dimNames[1], elements[j + 1]);
                    members.Add(member);
                }
            }

            db.Tuple = members.ToArray();

            var sb = new StringBuilder(100);
            sb.Append(removeSpecialChars(instance + "|" + cube + "#").ToLowerInvariant());
            sb.Append(string.Join("|", members));


            db.ID = sb.ToString();
            return db;
        }

        /// <summary>
        /// Pair form without a cell.
        /// </summary>
        public static DBFormula FromDBH(string instance, string cube, string[] elements)
        {
            var db = new DBFormula();

            db.Instance = instance;

            db.Cube = cube;

            var inst = Instances.Current[instance];

            var members = new List<Member>();

            for (var j = 0; j < elements.Length; j++)
            {
                if (elements[j].StartsWith("¿"))
                {
                    db.ContainsTempMember = true;
                }

                if (j % 2 == 0)
                {
                    var dimNames = elements[j].Split(new string[] { "|" }, StringSplitOptions.None);
                    var member = new Member(j, dimNames[0], dimNames.Length == 1 ? dimNames[0] : dimNames[1], elements[j + 1]);
                    members.Add(member);
                }
            }

            db.Tuple = members.ToArray();

            var sb = new StringBuilder(100);
            sb.Append(removeSpecialChars(instance + "|" + cube + "#").ToLowerInvariant());
            sb.Append(string.Join("|", members));


            db.ID = sb.ToString();
            return db;
        }

        /// <summary>
        /// Write form: same positional parsing as FromDBR, with the value to send kept in Value;
        /// Result stays null until a response sets it.
        /// </summary>
        public static DBFormula FromDBS(object value, string instance, string cube, string[] elements)
        {
            var db = new DBFormula();

            db.Instance = instance;

            db.Cube = cube;

            db.Value = value;

            var inst = Instances.Current[instance];

            var dims = new string[inst.Cubes[cube].DimensionCount];
            var i = 0;

            foreach (var dim in inst.CubeDimensions(cube))
            {
                dims[i] = dim;
                i++;
            }

            var members = new List<Member>();

            for (int j = 0; j < elements.Length; j++)
            {
                var splitMembers = FunctionHelper.SplitMembers(elements[j]);

                if (elements[j].StartsWith("¿"))
                {
                    db.ContainsTempMember = true;
                }

                foreach (var singleMember in splitMembers)
                {
                    var parts = FunctionHelper.SplitHierarchyElement(singleMember);

                    var member = new Member(j, dims[j], parts.Length == 1 ? dims[j] : parts[0], parts.Length == 1 ? parts[0] : parts[1]);

                    members.Add(member);
                }
            }

            db.Tuple = members.ToArray();

            var sb = new StringBuilder(100);
            sb.Append(removeSpecialChars(instance + "|" + cube + "#").ToLowerInvariant());
            sb.Append(string.Join("|", members));


            db.ID = sb.ToString();
            return db;
        }

        /// <summary>
        /// Polls Result every 100 ms instead of awaiting TCS, so it finishes only once something
        /// assigns a non-null Result and never returns if nothing does.
        /// </summary>
        public async Task<object> WaitForResult()
        {
            while (!this.HasResult)
            {
                await Task.Delay(100);
            }

            return Result;
        }

        /// <summary>
        /// Hash and equality use ID only, so sets and dictionaries merge formulas that address the
        /// same instance, cube and members, whatever their cell.
        /// </summary>
        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            DBFormula item = obj as DBFormula;
            if (item == null)
                return false;
            return (item.ID == this.ID);
        }

        public bool Equals(DBFormula other)
        {
            if (this.ID == other.ID)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Lists only element names joined by "|", without instance, cube or hierarchy, so it
        /// differs from the ID.
        /// </summary>
        public override string ToString()
        {
            return string.Join("|", this.Tuple.Select(a => a.Element));
        }

        /// <summary>
        /// Copies identity and location only: Value, Result, Others, Index, ContainsTempMember and
        /// TCS stay as they are, and Tuple is shared by reference rather than cloned.
        /// </summary>
        public void Copy(DBFormula source)
        {
            this.cubeKey = source.cubeKey;
            this.Cell = source.Cell;
            this.Worksheet = source.Worksheet;
            this.Instance = source.Instance;
            this.Cube = source.Cube;
            this.Tuple = source.Tuple;
            this.ID = source.ID;
        }
    }
}
