/*
 * Fills a field lazily from the Windsor container. When the field is read while still null,
 * OnGetValue resolves a component by the field's declared type and writes it to both the exposed
 * and stored values, so later reads skip the lookup. The container comes from CastleUtils, so its
 * web or call-context setup must exist before the first read.
 */
using System;
using System.Reflection;
using DDDProject.Aspects.Utils;
using log4net;
using PostSharp.Laos;

namespace DDDProject.Aspects
{
    /// <summary>
    /// Aspect used to inject a runtime service/object in a field.
    /// </summary>
    [Serializable]
    public class InjectComponentAttribute : OnFieldAccessAspect
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(InjectComponentAttribute));

        public override void OnGetValue(FieldAccessEventArgs args)
        {
            // Only a null value triggers resolution; any value already in the field is returned
            // unchanged.
            if (args.ExposedFieldValue == null)
            {
                var windsorContainer = CastleUtils.GetWindsorContainer();

                object instance = null;

                try
                {
                    _log.Debug("Retrieving component instance of type " + args.FieldInfo.FieldType.AssemblyQualifiedName);

                    instance = windsorContainer.Resolve(args.FieldInfo.FieldType);

                    _log.Debug("Component instance retrieved !");
                }
                catch( Exception e )
                {
                    _log.Error( "Error retrieving component instance", e );

                    // Any failure from Resolve is reported as an unregistered type, and the caught
                    // exception is only logged, not attached as an inner exception.
                    throw new InvalidOperationException(
                        string.Format("It seems that the type {0} is not registered in your container.", args.FieldInfo.FieldType));
                }

                _log.Debug( "Setting field with component instance..." );

                // Setting both values keeps the backing field and the value handed to the reader
                // in step.
                args.StoredFieldValue = args.ExposedFieldValue = instance;

                _log.Debug( "Field set with component instance of type " + args.FieldInfo.FieldType.AssemblyQualifiedName );
            }
        }

        public override void OnSetValue(FieldAccessEventArgs args)
        {
            
        }
    }
}
