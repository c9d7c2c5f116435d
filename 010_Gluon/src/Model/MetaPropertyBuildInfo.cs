/*
 * Carries the settings passed to the MetaProperty constructor; MetaPropertyBuilder fills in the
 * backend name, flags and adapter, and the delegates match the shapes MetaSupport compiles.
 */
using System;
using System.Data;

namespace Gluon.Model
{
	public class MetaPropertyBuildInfo
	{
		public string BackendName { get; set; }
		public Func<object, bool> IsDefaultValueDelegate { get; set; }
		public Func<object, object> GetValueDelegate { get; set; }
		public Func<object, object> GetValueForBackendDelegate { get; set; }
		public Action<object, DatabaseContext, IDataReader, int> SetValueFromRecordDelegate { get; set; }
		public MetaPropertyFlags Flags { get; set; }
		public IPropertyAdapter Adapter { get; set; }
	}
}
