/*
 * Creates every concrete class assignable to TRegistrar among the plugin types carrying TAttr,
 * passes each to run and returns how many succeeded; one failure is reported and does not stop the
 * rest.
 */
using System;
using CradleLoader.Crafting.Authoring;

namespace CradleLoader.Content
{
    internal static class ContentRegistrarScanner
    {
        public static int ScanAndRun<TAttr, TRegistrar>(
            Action<TRegistrar, Type> run,
            Action<Exception, Type>? onError = null)
            where TAttr: Attribute
            where TRegistrar: class
        {
            if (run == null) throw new ArgumentNullException(nameof(run));
            int constructed = 0;
            foreach ((Type type, _) in CLAPI.Types.InPluginsWith<TAttr>())
            {
                // Abstract types and interfaces cannot be created, and types that are not
                // TRegistrar are skipped.
                if (type.IsAbstract || type.IsInterface || !typeof(TRegistrar).IsAssignableFrom(type)) continue;
                try
                {
                    // nonPublic: true allows a private parameterless constructor.
                    TRegistrar instance = (TRegistrar)Activator.CreateInstance(type, nonPublic: true);
                    run(instance, type);
                    constructed++;
                }
                catch (Exception ex)
                {
                    // Without onError the failure goes to CLAPI.Errors with the type name.
                    if (onError != null) onError(ex, type);
                    else CLAPI.Errors.Report(ex, "Auto-registering " + type.FullName);
                }
            }
            return constructed;
        }
    }
}
