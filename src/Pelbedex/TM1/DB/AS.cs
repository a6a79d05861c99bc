/*
 * Holds hierarchy metadata and a registry of calculated members that worksheets define through the
 * DefineCalc Excel function. DefineCalc checks its arguments and parses the member unique name
 * with DefineCalcRegistry.ParseMun, then calls Register, which stores the entry in a static
 * dictionary keyed by server, cube and escaped three-part name. The registry is emptied lazily:
 * NewCalcCycle only advances a counter, and the first Register call after that clears all earlier
 * entries. Readers then use GetDefinitions, GetAllDefinitions or FindByMemberName, and
 * RemapExpression can rewrite an entry's expression for another dimension and hierarchy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serialization;
using IBM.TM1.Admin;
using Pelbedex.TM1.Ui;
using Pelbedex.NLogZ;
using Pelbedex.TM1.DB;
using ExcelDna.Integration;
using ExcelDna.Integration.Rtd;
using NLog;
using System.Net.NetworkInformation;
namespace Pelbedex.TM1.DB
{
	/// <summary>
	/// Holds a hierarchy's name, unique name and its sets of member, subset and attribute names for
	/// membership tests.
	/// </summary>
	public class HierarchyValidMembers
	{
		public String Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}
		public String UniqueName
		{
			get
			{
				return this.uniqueName;
			}
			set
			{
				this.uniqueName = value;
			}
		}
		public HashSet<String> Members
		{
			get
			{
				return this.members;
			}
			set
			{
				this.members = value;
			}
		}
		public HashSet<String> Subsets
		{
			get
			{
				return this.subsets;
			}
			set
			{
				this.subsets = value;
			}
		}
		public HashSet<String> Attributes
		{
			get
			{
				return this.attributes;
			}
			set
			{
				this.attributes = value;
			}
		}
		/// <summary>
		/// These checks read the backing sets directly, so a set assigned null through a setter
		/// makes them throw.
		/// </summary>
		public bool ContainsMember(String memberName)
		{
			return this.members.Contains(memberName);
		}
		public bool ContainsSubset(String subsetName)
		{
			return this.subsets.Contains(subsetName);
		}
		public bool ContainsAttribute(String attributeName)
		{
			return this.attributes.Contains(attributeName);
		}
		private String name;
		private String uniqueName;
		/// <summary>
		/// The starting sets use the default string comparer, so lookups are case-sensitive unless
		/// a set with another comparer is assigned.
		/// </summary>
		private HashSet<String> members = new HashSet<String>();
		private HashSet<String> subsets = new HashSet<String>();
		private HashSet<String> attributes = new HashSet<String>();
	}
}
namespace Pelbedex.TM1.DB
{
	/// <summary>
	/// Two public static flags; they are not readonly, so any code can reassign them.
	/// </summary>
	internal class StaticSwitches
	{
		public StaticSwitches()
		{
		}
		public static bool Off = false;
		public static bool On = true;
	}
}
namespace Pelbedex.TM1.DB
{
	/// <summary>
	/// Method used to be able to create a calculated member (defined in a dimension) through MDX in the cube it is bind
	/// </summary>
	public class DefineCalcEntry
	{
		public String Datasource
		{
			get
			{
				return this.datasource;
			}
			set
			{
				this.datasource = value;
			}
		}
		public String ServerName
		{
			get
			{
				return this.serverName;
			}
			set
			{
				this.serverName = value;
			}
		}
		public String CalcMun
		{
			get
			{
				return this.calcMun;
			}
			set
			{
				this.calcMun = value;
			}
		}
		public String Dimension
		{
			get
			{
				return this.dimension;
			}
			set
			{
				this.dimension = value;
			}
		}
		public String Hierarchy
		{
			get
			{
				return this.hierarchy;
			}
			set
			{
				this.hierarchy = value;
			}
		}
		public String MemberName
		{
			get
			{
				return this.memberName;
			}
			set
			{
				this.memberName = value;
			}
		}
		public String Expression
		{
			get
			{
				return this.expression;
			}
			set
			{
				this.expression = value;
			}
		}
		/// <summary>
		/// Builds the bracketed Dimension.Hierarchy.Member form with each part passed through
		/// MemberHelper.EscapeMDXName, e.g. Branch, Branch, X gives [Branch].[Branch].[X] when the
		/// escape leaves the parts unchanged.
		/// </summary>
		public String NormalizedMun
		{
			get
			{
				return "[" + MemberHelper.EscapeMDXName(this.Dimension) + "].[" + MemberHelper.EscapeMDXName(this.Hierarchy) + "].[" + MemberHelper.EscapeMDXName(this.MemberName) + "]";
			}
		}
		/// <summary>
		/// Reemplaza las referencias a la dimension/jerarquia del define con la dimension/jerarquia real del calculo.
		/// Ej: si Define es Product.Product2.[CX], y el calc real es Product.Product3.[CX],
		/// la expresion Product.Product2 se reemplaza por Product.Product3
		/// </summary>
		public String RemapExpression(string actualDimension, string actualHierarchy)
		{
			// A case-insensitive match on both parts means there is nothing to rewrite, so the
			// expression is returned unchanged.
			if (String.Equals(this.Dimension, actualDimension, StringComparison.OrdinalIgnoreCase) &&
				String.Equals(this.Hierarchy, actualHierarchy, StringComparison.OrdinalIgnoreCase))
			{
				return this.Expression;
			}
			// Regex.Escape below makes the dot match only a literal dot, so Region.Region inside
			// region.region.[X] becomes Region.Alt.[X] for actual Region and Alt, because
			// IgnoreCase is set.
			var definePath = this.Dimension + "." + this.Hierarchy;
			var actualPath = actualDimension + "." + actualHierarchy;
			return Regex.Replace(this.Expression, Regex.Escape(definePath), actualPath,
				RegexOptions.IgnoreCase);
		}
		private String datasource;
		private String serverName;
		/// <summary>
		/// Keeps the name exactly as passed to Register, untrimmed, while the parsed parts live in
		/// the fields below.
		/// </summary>
		private String calcMun;
		private String dimension;
		private String hierarchy;
		private String memberName;
		private String expression;
	}
	public static class DefineCalcRegistry
	{
		/// <summary>
		/// The first pattern supplies three groups: dimension, hierarchy and member. The second
		/// supplies two, dimension and member.
		/// </summary>
		private static readonly Regex MunRegex = new Regex(abo.aic.PR(), RegexOptions.Compiled);
		private static readonly Regex MunRegex2 = new Regex(abo.aic.Pr(), RegexOptions.Compiled);
		public static DefineCalcEntry ParseMun(string mun)
		{
			// Null or empty input gives null, which callers treat as an unparseable name.
			if(String.IsNullOrEmpty(mun))
			{
				return null;
			}
			mun = mun.Trim();
			var match = DefineCalcRegistry.MunRegex.Match(mun);
			// In each captured part, the text returned by abo.aic.DN() is replaced with a closing
			// bracket. Datasource, server, raw name and expression stay null until Register fills
			// them.
			if(match.Success)
			{
				return new DefineCalcEntry()
				{
					Dimension = match.Groups[1].Value.Replace(abo.aic.DN(), "]"),
					Hierarchy = match.Groups[2].Value.Replace(abo.aic.DN(), "]"),
					MemberName = match.Groups[3].Value.Replace(abo.aic.DN(), "]")
				};
			}
			// The two-part form reuses the dimension as the hierarchy, so both patterns produce
			// the same three-part entry shape.
			match = DefineCalcRegistry.MunRegex2.Match(mun);
			if(match.Success)
			{
				string dimension = match.Groups[1].Value.Replace(abo.aic.DN(), "]");
				return new DefineCalcEntry()
				{
					Dimension = dimension,
					Hierarchy = dimension,
					MemberName = match.Groups[2].Value.Replace(abo.aic.DN(), "]")
				};
			}
			return null;
		}
		/// <summary>
		/// Only the counter moves here, and it is incremented atomically. Clearing waits for the
		/// next Register call.
		/// </summary>
		public static void NewCalcCycle()
		{
			Interlocked.Increment(ref DefineCalcRegistry.calcCycleCounter);
		}
		public static void Register(string datasource, string serverName, string calcMun, string expression)
		{
			// Both counters start at 0, so nothing is cleared until NewCalcCycle has been called
			// at least once. After that, the first registration of each cycle discards all
			// previous definitions.
			if(DefineCalcRegistry.registeredCycle != DefineCalcRegistry.calcCycleCounter)
			{
				DefineCalcRegistry.registeredCycle = DefineCalcRegistry.calcCycleCounter;
				DefineCalcRegistry.definitions.Clear();
			}
			DefineCalcEntry entry = DefineCalcRegistry.ParseMun(calcMun);
			if(entry == null)
			{
				return;
			}
			// A null, empty or "*" value is stored as "*", which GetDefinitions treats as matching
			// any server or cube.
			entry.Datasource = (String.IsNullOrEmpty(datasource) || datasource == "*") ? "*" : datasource;
			entry.ServerName = (String.IsNullOrEmpty(serverName) || serverName == "*") ? "*" : serverName;
			entry.CalcMun = calcMun;
			entry.Expression = expression;
			// Key is the server, cube and escaped three part name in lower case, so a later define
			// of the same member replaces the earlier one only for the same server and cube.
			string key = (entry.ServerName + "\u0000" + entry.Datasource + "\u0000" + entry.NormalizedMun).ToLower();
			DefineCalcRegistry.definitions[key] = entry;
		}
		public static void Clear()
		{
			DefineCalcRegistry.definitions.Clear();
		}
		public static IReadOnlyCollection<DefineCalcEntry> GetDefinitions(string serverName, string cubeName)
		{
			// Entries match when each of server and cube is either the "*" wildcard or equal
			// ignoring case. The result is a copied list, so later registrations do not change it.
			return DefineCalcRegistry.definitions.Values.Where(delegate(DefineCalcEntry entry)
			{
				bool flag = entry.ServerName == "*" || String.Equals(entry.ServerName, serverName, StringComparison.OrdinalIgnoreCase);
				bool flag2 = entry.Datasource == "*" || String.Equals(entry.Datasource, cubeName, StringComparison.OrdinalIgnoreCase);
				return flag && flag2;
			}).ToList<DefineCalcEntry>().AsReadOnly();
		}
		public static IReadOnlyCollection<DefineCalcEntry> GetAllDefinitions()
		{
			return DefineCalcRegistry.definitions.Values.ToList<DefineCalcEntry>().AsReadOnly();
		}
		public static DefineCalcEntry FindByMemberName(string dimension, string hierarchy, string memberName)
		{
			// Names are compared after both pass through Helper.ToLowerAndRemoveSpaces. The first
			// pass also requires the dimension to match ignoring case.
			string normalizedName = Helper.ToLowerAndRemoveSpaces(memberName);
			DefineCalcEntry defineCalcEntry = DefineCalcRegistry.definitions.Values.FirstOrDefault(delegate(DefineCalcEntry entry)
			{
				return Helper.ToLowerAndRemoveSpaces(entry.MemberName) == normalizedName && String.Equals(entry.Dimension, dimension, StringComparison.OrdinalIgnoreCase);
			});
			if(defineCalcEntry != null)
			{
				return defineCalcEntry;
			}
			// The fallback ignores the dimension. When several entries match, which one is
			// returned depends on the dictionary's enumeration order.
			return DefineCalcRegistry.definitions.Values.FirstOrDefault(delegate(DefineCalcEntry entry)
			{
				return Helper.ToLowerAndRemoveSpaces(entry.MemberName) == normalizedName;
			});
		}
		/// <summary>
		/// The ignore-case comparer is in addition to the lower-cased key built in Register.
		/// </summary>
		private static ConcurrentDictionary<string, DefineCalcEntry> definitions = new ConcurrentDictionary<string, DefineCalcEntry>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Records the cycle whose registrations are currently stored. Register compares it with
		/// calcCycleCounter.
		/// </summary>
		private static long registeredCycle = 0L;
		private static long calcCycleCounter = 0L;
	}
	public static class DefineCalcFunctions
	{
		[ExcelFunction(Name = "DefineCalc", Description = "Defines a calculated member for use in MDX queries", IsThreadSafe = false)]
		public static object DefineCalc([ExcelArgument(Name = "Datasource", Description = "Cube name. Use * for global.")] string sDatasource, [ExcelArgument(Name = "ServerName", Description = "Server name. Use * for global.")] string sServerName, [ExcelArgument(Name = "CalcMUN", Description = "Member Unique Name in bracket notation, e.g. [Branch].[South West NZ UDC]")] string sCalcMun, [ExcelArgument(Name = "Expression", Description = "MDX expression, e.g. [Branch].[200]+[Branch].[300]")] string sExpression)
		{
			// Each failed check logs through AddIn.Error and returns #VALUE! to the cell without
			// touching the registry.
			if(String.IsNullOrEmpty(sCalcMun))
			{
				AddIn.Error(abo.aic.PS(), new object[0]);
				return ExcelError.ExcelErrorValue;
			}
			if(String.IsNullOrEmpty(sExpression))
			{
				AddIn.Error(abo.aic.Ps(), new object[0]);
				return ExcelError.ExcelErrorValue;
			}
			// Parsing happens here so the cell can report a bad name. Register parses the same
			// name again for storage.
			DefineCalcEntry parsed = DefineCalcRegistry.ParseMun(sCalcMun);
			if(parsed == null)
			{
				AddIn.Error(abo.aic.PT(), new object[]
				{
					sCalcMun
				});
				return ExcelError.ExcelErrorValue;
			}
			// Register may clear the registry first when a new calc cycle has started. The count
			// logged below is therefore the count after that clear and this insert.
			DefineCalcRegistry.Register(sDatasource, sServerName, sCalcMun, sExpression);
			AddIn.Info(abo.aic.Pt(), new object[]
			{
				sCalcMun,
				sExpression,
				parsed.Dimension,
				parsed.Hierarchy,
				parsed.MemberName,
				DefineCalcRegistry.GetAllDefinitions().Count
			});
			// On success the cell shows the parsed member name, not the expression.
			return parsed.MemberName;
		}
	}
}
