using System;
using System.Reflection;

namespace DelegateBinding
{
    internal class MetadataDelegateBinder
    {
		static MetadataDelegateBinder()
		{
			MetadataDelegateBinder.ManifestModule = typeof(MetadataDelegateBinder).Assembly.ManifestModule;
		}

		internal static void BindDelegates(int typemdt)
		{
			Type type = MetadataDelegateBinder.ManifestModule.ResolveType(33554432 + typemdt);
			foreach (FieldInfo fieldInfo in type.GetFields())
			{
				MethodInfo methodInfo = (MethodInfo)MetadataDelegateBinder.ManifestModule.ResolveMethod(fieldInfo.MetadataToken + 100663296);
				fieldInfo.SetValue(null, Delegate.CreateDelegate(type, methodInfo));
			}
		}

		internal static Module ManifestModule;

		internal delegate void ObjectHandler(object o);
	}
}
