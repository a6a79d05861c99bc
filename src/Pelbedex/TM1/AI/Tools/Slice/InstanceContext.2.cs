/*
 * Wraps a TM1 Instance to expose its name, its cube names and a case-insensitive view lookup,
 * choosing the instance from the logged-in entries of the shared current collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AI.Tools.Slice { public class InstanceContext : IInstanceContext
	{
		private readonly Instance _instance;
	
		public InstanceContext(Instance inst)
		{
			this._instance=inst;
		}
	
		public string Name { get {
				return this._instance.Name;
			} }
		public IEnumerable<string> CubeNames { get {
				var dictionary=this._instance.Cubes;
				// A null cube dictionary yields an empty sequence instead of null.
				if(dictionary==null)return new string[0];
				return dictionary.Keys;
			} }
	
		public async Task<IReadOnlyList<View>> FindViewsByNameAsync(string cube, string viewName)
		{
			// Both requests start before either is awaited, so they run concurrently; a null
			// result counts as no views.
			var privateViews=this._instance.GetViews(cube,false);
			var publicViews=this._instance.GetViews(cube,true);
			await Task.WhenAll(privateViews,publicViews);
			var result=new List<View>();
			foreach(var view in privateViews.Result??new View[0]){
				// Matches from the first call come before those from the second.
				if(!string.Equals(view.Name,viewName,StringComparison.OrdinalIgnoreCase))continue;
				view.Private=false;
				result.Add(view);
			}

			foreach(var view in publicViews.Result??new View[0]){
				if(!string.Equals(view.Name,viewName,StringComparison.OrdinalIgnoreCase))continue;
				view.Private=true;
				result.Add(view);
			}

			return result;
		}
	
		public static IInstanceContext FromCurrentlyConnected(string instanceName)
		{
			if(Pelbedex.TM1.API.Instances.Current==null||Pelbedex.TM1.API.Instances.Current.Count==0)return null;
			var active=Pelbedex.TM1.API.Instances.Current.Values.Where(b=>b.IsLoggedIn).ToList();
			if(active.Count==0)return null;
			if(!string.IsNullOrEmpty(instanceName)){
				// An exact ordinal match wins: with "Prod" and "prod" both logged in, asking for
				// "prod" picks the second.
				var i=active.FirstOrDefault(b=>string.Equals(b.Name,instanceName,StringComparison.Ordinal))??active.FirstOrDefault(b=>string.Equals(b.Name,instanceName,StringComparison.OrdinalIgnoreCase));
				if(i!=null)return new InstanceContext(i);
			}

			// With no name given, or no match, this falls back to the first logged-in instance.
			return new InstanceContext(active[0]);
		}
	}}
