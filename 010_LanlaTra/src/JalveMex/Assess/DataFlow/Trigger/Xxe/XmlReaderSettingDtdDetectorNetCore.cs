/*
 * Decides whether an XmlReaderSettings object found in a data flow lets external entities load.
 * The constructor stores which object to inspect and finds the private resolver field of
 * XmlReaderSettings by reflection once; IsXxeAllowed fetches the object from the context, then
 * rules DTDs out step by step.
 */
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Policy;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using System.Reflection;
using System.Xml;

namespace JalveMex.Assess.DataFlow.Trigger.Xxe
{
	public class XmlReaderSettingDtdDetectorNetCore : IDtdAllowedDetector
	{
		private readonly DataPointer _target;
		private readonly FieldInfo _xmlResolverField;

		public XmlReaderSettingDtdDetectorNetCore(DataPointer target)
		{
			_target = target;
			// Runtime XmlResolver is kept in private field hence we need to access it using reflection
			var type = typeof(XmlReaderSettings);
			var flags = BindingFlags.NonPublic | BindingFlags.Instance;
			// GetField gives null when no such private field exists, and the resolver check is
			// then skipped.
			_xmlResolverField = type.GetField("_xmlResolver", flags);
		}

		public bool IsXxeAllowed(ref DataFlowContext context)
		{
			// _target names which object of the current call to fetch from the context.
			var target = context.GetSpecifiedObject(_target);
			if (target is XmlReaderSettings rs)
			{
				if (rs.ProhibitDtd)
				{
					return false; // DTD are not allowed at all;
				}

				// Ignore and Prohibit both stop DTD processing, so entities in a DTD are never
				// expanded.
				if (rs.DtdProcessing == DtdProcessing.Ignore || rs.DtdProcessing == DtdProcessing.Prohibit)
				{
					return false;
				}

				// Only DTD processing left on with a resolver present gets past this point.
				if (_xmlResolverField != null && _xmlResolverField.GetValue(rs) is null)
				{
					return false; // No resolver, external entities cannot be loaded
				}
				Logging.LogVerbose(() => $"XmlReaderSettings do not disable external entities and xmlResolver is NOT null.");
			}
			else if (target is null)
			{
				Logging.LogVerbose(() => $"Error - XmlReaderSettingDtdDetector with null XmlReaderSettings");
				return false;
			}
			else
			{
				Logging.LogVerbose(() => $"Error - XmlReaderSettingDtdDetector with non-null target but unable to cast to XmlReaderSettings");
				return false;
			}
			// Reached only for XmlReaderSettings that passed all three checks; a null or
			// other-typed target returns false above.
			return true;
		}
	}
}
