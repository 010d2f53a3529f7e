// Stand-in for MvvmCross.Forms (library not served here): finds the page for a view model by the
// generic argument of MvxContentPage<TViewModel>, scanning the loaded assemblies that reference
// this one. A view model without a page of its own uses the page of its nearest base type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MvvmCross.Forms.Views;

namespace MvvmCross.Forms.Base
{
    public static class MvxViewLookup
    {
        private static readonly object Gate = new object();
        private static Dictionary<Type, Type> _views;

        public static Type GetViewType(Type viewModelType)
        {
            lock (Gate)
            {
                // Assemblies loaded since the last scan may hold the page, so a miss scans again.
                var view = Find(_views ??= Scan(), viewModelType) ?? Find(_views = Scan(), viewModelType);
                return view;
            }
        }

        private static Type Find(Dictionary<Type, Type> views, Type viewModelType)
        {
            for (var type = viewModelType; type != null; type = type.BaseType)
            {
                if (views.TryGetValue(type, out var view))
                    return view;
            }
            return null;
        }

        private static Dictionary<Type, Type> Scan()
        {
            var thisAssembly = typeof(MvxContentPage).Assembly.GetName().Name;
            var views = new Dictionary<Type, Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()
                         .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == thisAssembly)))
            {
                foreach (var type in LoadableTypes(assembly).Where(t => !t.IsAbstract && !t.ContainsGenericParameters))
                {
                    for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                    {
                        if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(MvxContentPage<>))
                        {
                            views[baseType.GetGenericArguments()[0]] = type;
                            break;
                        }
                    }
                }
            }
            return views;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
