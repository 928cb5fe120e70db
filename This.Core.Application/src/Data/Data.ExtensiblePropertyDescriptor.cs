/*
 * Base descriptor for extension properties that records the names of the properties it depends on
 * and whether its value should be cached. The dependency list is created on the first add, and
 * duplicate names are kept, so DependsOn returns false until a name has been added.
 */
using System.Collections.Generic;

namespace This.Data
{
	internal abstract class ExtensiblePropertyDescriptor : System.ComponentModel.PropertyDescriptor, IExtensiblePropertyDescriptor
	{
		private List<string> dependencies;
		private bool cacheValue;

		public ExtensiblePropertyDescriptor(string name, bool cacheValue)
	: base(name, null)
		{
			this.cacheValue = cacheValue;
		}

		public void AddDependsOnPropertyName(string propertyName)
		{
			if (dependencies == null)
				dependencies = new List<string>();

			dependencies.Add(propertyName);
		}

		public bool DependsOn(string name)
		{
			if (dependencies == null) return false;

			return dependencies.Contains(name);
		}

		public bool CacheValue => cacheValue;
	}
}
