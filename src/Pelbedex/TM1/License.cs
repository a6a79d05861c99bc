/*
 * Defines the license data and how its status text is built, two license exceptions, a
 * size-limited concurrent log queue, and Member. License objects are filled by
 * LicenseProvider.LoadLicense, and their exception messages use its machine name. The log queue
 * raises a Reset notification after each change and sends it to every handler on that handler's
 * own UI thread. Member names one dimension element and builds lower-cased query expressions for
 * it, caching them once built. Every constructor that takes an element, and both UpdateElementName
 * overloads, set their fields first and then call Init. Init turns specially prefixed or
 * registered element names into virtual expressions.
 */
using Addin;
using Pelbedex.TM1.DB;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1
{
    /// <summary>
    /// IsValid starts as false, so a license stays invalid until LicenseProvider sets it after all
    /// checks pass.
    /// </summary>
    public class License
    {
        public Guid Id { get; set; } = Guid.Empty;
        public string Name { get; set; }
        public DateTime InstallDate { get; set; }
        public double TrialDays { get; set; } = 0;
        public DateTime ExpirationDate { get; set; }
        public bool IsValid { get; set; } = false;
        public bool isTrial { get; set; } = false;
        private string status;

        /// <summary>
        /// An explicitly set status always wins. Otherwise, a nonzero TrialDays shows the days
        /// left, a full license with fewer than 30 days left shows those days, and any other full
        /// license shows the Users count. For example, with TrialDays at 0 and expiry 45 days away,
        /// the Users format is used.
        /// </summary>
        public string Status { get { return this.status != null ? this.status : TrialDays > 0 ? string.Format(Localization.Messages.dO(), DaysRemaining().ToString(Localization.Messages.@do())) : DaysRemaining() < 30 ? string.Format(Localization.Messages.dP(), DaysRemaining().ToString(Localization.Messages.@do())) : string.Format(Localization.Messages.dp(), Users); } set { this.status = value; } }

        /// <summary>
        /// Gives 99999 when the attribute is missing. Text that is not numeric makes int.Parse
        /// throw FormatException, which then also escapes from Status.
        /// </summary>
        public int Users { get { return Attributes != null && Attributes.Count > 0 && Attributes.ContainsKey(Localization.Messages.dQ()) ? int.Parse(Attributes[Localization.Messages.dQ()]) : 99999; } }
        /// <summary>
        /// Falls back to a fixed message text when the attribute is missing, and that text is then
        /// split and compared like real names.
        /// </summary>
        public string ServerName { get { return Attributes != null && Attributes.Count > 0 && Attributes.ContainsKey(Localization.Messages.dq()) ? Attributes[Localization.Messages.dq()] : Localization.Messages.Z(); } }
        public IDictionary<string, string> Attributes { get; set; }

        /// <summary>
        /// On the trial path, adding and then subtracting now gives back TrialDays, truncated
        /// toward zero, so 5.9 becomes 5. On the full path it gives whole days until
        /// ExpirationDate, so -0.5 days becomes 0.
        /// </summary>
        public double DaysRemaining()
        {
            return TrialDays != 0 ? (int)DateTime.Now.AddDays(TrialDays).Subtract(DateTime.Now).TotalDays : (int)ExpirationDate.Subtract(DateTime.Now).TotalDays;
        }

        public override string ToString()
        {
            return Status;
        }
    }

    public class LicenseInvalidForServer : Exception
    {
        public LicenseInvalidForServer()
            : base(string.Format(Localization.Messages.dR(), LicenseProvider.GetMachineName()))
        { }
    }

    public class LicenseTrialLicenseExpired : Exception
    {
        public LicenseTrialLicenseExpired()
            : base(Localization.Messages.dr())
        { }
    }

    /// <summary>
    /// The items are always ApplicationLog objects. Add and Clear change the contents first and
    /// then send Reset, so bound views reload the whole list.
    /// </summary>
    public class LogsQueue<T> : ConcurrentQueue<ApplicationLog>, INotifyCollectionChanged
    {
        public LogsQueue(int maxLogsCount)
        {
            MaxLogsCount = maxLogsCount;
        }

        private int MaxLogsCount { get; set; }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// The event is copied to a local before the null check, so a handler that unsubscribes in
        /// between cannot cause a null call. A handler whose target is a DispatcherObject owned by
        /// another thread is posted to that dispatcher at Background priority, or dropped if the
        /// dispatcher is shutting down. All other handlers run at once on the calling thread.
        /// </summary>
        public void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            NotifyCollectionChangedEventHandler collectionChanged = this.CollectionChanged;

            if (collectionChanged != null)
            {
                foreach (NotifyCollectionChangedEventHandler handler in collectionChanged.GetInvocationList())
                {
                    System.Windows.Threading.DispatcherObject dispatcherObject = handler.Target as System.Windows.Threading.DispatcherObject;

                    if (dispatcherObject != null && !dispatcherObject.CheckAccess())
                    {
                        if (!dispatcherObject.Dispatcher.HasShutdownStarted && !dispatcherObject.Dispatcher.HasShutdownFinished)
                        {
                            // BeginInvoke does not wait, so the queue may change again before the
                            // handler runs. A Reset makes the handler reread the current contents
                            // anyway.
                            dispatcherObject.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, handler, this, new object[] { e });
                        }
                    }
                    else
                    {
                        handler(this, e);
                    }
                }
            }
        }

        public void Add(string message)
        {
            // The oldest entry is removed before the enqueue, and only when Count already exceeds
            // the limit. With a limit of 100, the queue therefore holds up to 101 entries after an
            // Add.
            if (Count > MaxLogsCount)
            {
                ApplicationLog logResult;

                TryDequeue(out logResult);
            }

            // Ticks from the local clock order entries by time; two entries added within the same
            // tick get equal Index values.
            ApplicationLog log = new ApplicationLog()
            {
                Index = DateTime.Now.Ticks,
                Message = message
            };

            Enqueue(log);

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Clear()
        {
            // Dequeues until the queue reports empty, then sends a single Reset for the whole
            // clear.
            ApplicationLog logResult;

            while (TryDequeue(out logResult)) { };

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    /// <summary>
    /// Equality compares only the lower-cased member expressions, so it ignores case and every
    /// field except dimension, hierarchy and element. Equals expects a non-null argument.
    /// </summary>
    public class Member : IEquatable<Member>, IMember
    {
        public string Alias { get; set; }
        public int Index { get; set; }
        public string Dimension { get; set; }
        public string Hierarchy { get; set; }
        public string Element { get; set; }
        /// <summary>
        /// Only Init sets these two to their virtual values; the UpdateElementName overloads reset
        /// them before calling Init again.
        /// </summary>
        public bool IsCustomRollup { get; private set; } = false;
        public string VirtualMemberExpression { get; private set; }
        public bool IsSubset { get; set; }
        public string SubsetName { get; set; }
        /// <summary>
        /// These three caches are filled on first read. The UpdateElementName overloads clear
        /// whichever ones their change affects; setting Dimension, Hierarchy or Element directly
        /// clears none of them.
        /// </summary>
        private string hierarchyExpression;
        private string elementExpression;
        private string memberString;

        /// <summary>
        /// Holds Element as it was before the last UpdateElementName. For a virtual member, that is
        /// the generated hash-based name, not the text that was originally passed in.
        /// </summary>
        private string PriorElementName { get; set; }

        private string NormalizeMDX(string mdx)
        {
            return mdx;
        }

        public string GetPriorElementName()
        {
            return PriorElementName;
        }

        /// <summary>
        /// Virtual state is cleared first because Init only sets it; without this reset, a plain
        /// new name would keep the old expression. The hierarchy cache is kept because the
        /// dimension and hierarchy do not change.
        /// </summary>
        public void UpdateElementName(string elementName)
        {
            IsCustomRollup = false;
            VirtualMemberExpression = null;

            PriorElementName = Element;

            this.elementExpression = null;
            this.memberString = null;

            Element = elementName;

            Init();
        }

        /// <summary>
        /// Also replaces Hierarchy, so the hierarchy cache is cleared along with the element
        /// caches.
        /// </summary>
        public void UpdateElementName(string hierarchyName, string elementName)
        {
            IsCustomRollup = false;
            VirtualMemberExpression = null;

            PriorElementName = Element;

            this.elementExpression = null;
            this.memberString = null;
            this.hierarchyExpression = null;

            Element = elementName;
            Hierarchy = hierarchyName;

            Init();
        }

        public Member(int index, string dimension, string hierarchy, string element)
        {
            Index = index;
            Dimension = dimension;
            Hierarchy = hierarchy;
            Element = element;

            Init();
        }

        public Member(string dimension, string hierarchy, string element)
        {
            Dimension = dimension;
            Hierarchy = hierarchy;
            Element = element;

            Init();
        }
        /// <summary>
        /// This constructor does not call Init and leaves Element null; HierarchyExpression still
        /// works without an element.
        /// </summary>
        public Member(string dimension, string hierarchy)
        {
            Dimension = dimension;
            Hierarchy = hierarchy;
        }

        /// <summary>
        /// Uses the same format as MemberToString, but with the given element name in place of
        /// Element.
        /// </summary>
        private string BuildMemberExpression(string targetMemberName)
        {
            return NormalizeMDX(string.Format(Localization.Messages.dS(), MemberHelper.EscapeMDXName(Dimension), MemberHelper.EscapeMDXName(Hierarchy), MemberHelper.EscapeMDXName(targetMemberName))).ToLowerInvariant();
        }

        /// <summary>
        /// Chooses one of three cases: the virtual-expression prefix, the virtual-consolidation
        /// prefix, or a lookup in DefineCalcRegistry. Each match stores an expression, replaces
        /// Element with a name generated from the original text's hash code, and sets
        /// IsCustomRollup. A null or empty Element leaves everything unchanged.
        /// </summary>
        private void Init()
        {
            if (!string.IsNullOrEmpty(Element))
            {
                if (Element.StartsWith(AddIn.VirtualExpressionPrefix))
                {
                    // The text after the prefix is used as the expression exactly as given.
                    VirtualMemberExpression = Element.Substring(AddIn.VirtualExpressionPrefix.Length);

                    Element = string.Format(Localization.Messages.ds(), Element.GetHashCode());

                    IsCustomRollup = true;
                }
                else if (Element.StartsWith(AddIn.VirtualConsolidationPrefix))
                {
                    try
                    {
                        // The body is lower-cased and split into members and separators.
                        // Separators[i-1] is placed before member i, so members m0, m1 and m2 with
                        // separators s0 and s1 produce m0 s0 m1 s1 m2, each member written as a
                        // full member expression.
                        VirtualConsolidation virtualConsolidation = FunctionHelper.SplitConsolidation(Element.Substring(AddIn.VirtualConsolidationPrefix.Length).ToLowerInvariant());

                        System.Text.StringBuilder sb = new System.Text.StringBuilder(150);

                        for (int i = 0; i < virtualConsolidation.Members.Count; i++)
                        {
                            string element = virtualConsolidation.Members[i];

                            // A member wrapped in the two marker strings loses exactly one
                            // character from each end before it is built into an expression.
                            if (virtualConsolidation.Members[i].StartsWith(Localization.Messages.cU()) &&
                                virtualConsolidation.Members[i].EndsWith(Localization.Messages.cu()))
                            {
                                element = virtualConsolidation.Members[i].Substring(1, virtualConsolidation.Members[i].Length - 2);
                            }

                            if (i > 0)
                            {
                                sb.Append(virtualConsolidation.Separators[i - 1]);
                            }

                            string memberMDX = this.BuildMemberExpression(element);


                            sb.Append(memberMDX);
                        }

                        VirtualMemberExpression = sb.ToString();

                        Element = string.Format(Localization.Messages.ds(), Element.GetHashCode());

                        IsCustomRollup = true;
                    }
                    catch (Exception ex)
                    {
                        // If parsing fails, Element keeps its prefixed text and no virtual state
                        // is set; the failure is logged only at debug level.
                        AddIn.Debug(ex, Localization.Messages.dT(), Element, Dimension);
                    }
                }
                else
                {
                    // A hit in the registry makes the member a custom rollup, using the entry's
                    // expression remapped to this member's dimension and hierarchy.
                    DefineCalcEntry defineCalc = DefineCalcRegistry.FindByMemberName(Dimension, Hierarchy, Element);

                    if (defineCalc != null)
                    {
                        VirtualMemberExpression = defineCalc.RemapExpression(Dimension, Hierarchy);

                        Element = string.Format(Localization.Messages.ds(), Element.GetHashCode());

                        IsCustomRollup = true;
                    }
                }
            }


        }

        /// <summary>
        /// Built from Dimension and Hierarchy only. It is cleared only by the two-argument
        /// UpdateElementName.
        /// </summary>
        public string HierarchyExpression
        {
            get
            {
                if (this.hierarchyExpression == null)
                {
                    this.hierarchyExpression = NormalizeMDX(string.Format(Localization.Messages.dt(), MemberHelper.EscapeMDXName(Dimension), MemberHelper.EscapeMDXName(Hierarchy))).ToLowerInvariant();
                }

                return this.hierarchyExpression;
            }
        }

        public string ElementExpression
        {
            get
            {
                if (this.elementExpression == null)
                {
                    this.elementExpression = NormalizeMDX(string.Format(Localization.Messages.dU(), MemberHelper.EscapeMDXName(Element))).ToLowerInvariant();
                }

                return this.elementExpression;
            }
        }

        /// <summary>
        /// Uses the current Element, which for a virtual member is the generated name set by Init,
        /// so two virtual members are equal only if their original texts hash alike.
        /// </summary>
        public string MemberToString()
        {
            if (this.memberString == null)
            {
                this.memberString = NormalizeMDX(string.Format(Localization.Messages.dS(), MemberHelper.EscapeMDXName(Dimension), MemberHelper.EscapeMDXName(Hierarchy), MemberHelper.EscapeMDXName(Element))).ToLowerInvariant();
            }

            return this.memberString;
        }

        public override string ToString()
        {
            return MemberToString();
        }

        public bool Equals(Member other)
        {
            return MemberToString() == other.MemberToString();
        }

        private static Regex MemberPattern = new Regex(Localization.Messages.du());
        readonly static string[] Tokens = new string[] { Localization.Messages.dV(), Localization.Messages.dv(), Localization.Messages.ah(), Localization.Messages.Cr() };
    }
}
