/*
 * Runs after an instrumented method returns and picks the object named by the configured data
 * pointer. It reflects that object into body parsing inputs and hands them to the protect manager
 * for the current request. Nothing is reported when the pointer yields null or when reflection
 * finds no inputs.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Model;
using System;
using static DalteNo.Logs.Logging;

namespace LanlaTra.Protect.MethodEventHandlers
{
	public class BodyParsingEventHandler : IProtectAfterEventHandler
	{
		private readonly IProtectManager _protectManager;
		private readonly DataPointer _source;
		private readonly IRequestContext _requestContext;

		public BodyParsingEventHandler(IProtectManager protectManager, DataPointer source, IRequestContext requestContext)
		{
			_protectManager = protectManager;
			_source = source;
			_requestContext = requestContext;
		}

		public void HandleEvent(object thisObject, Object[] parameters, Object retObject)
		{
			var modelObject = GetSource(thisObject, parameters, retObject);

			if (modelObject == null)
			{
				return;
			}

			LogVerbose(() => "Reflecting model object of type:" + modelObject.GetType().Name);

			// Match the body parsing code that was used by the real parse
			var typeReflection = new TypeReflection();
			var bodyParsingInputs = typeReflection.ProcessModelObject(modelObject);

			if (bodyParsingInputs.Count > 0)
			{
				_protectManager.OnBodyInputReceived(_requestContext.Current, bodyParsingInputs);
			}
		}

		public object GetSource(object thisObject, object[] paramArray, object retObject)
		{
			switch (_source.Type)
			{
				case DataPointerType.Argument:
					// For Argument pointers, ParameterIndex must be a valid index into the
					// method's argument array.
					return paramArray[_source.ParameterIndex];
				case DataPointerType.This:
					return thisObject;
				case DataPointerType.ReturnValue:
					return retObject;
			}

			// Pointer types other than Argument, This and ReturnValue fall through to null, which
			// makes HandleEvent return without doing anything.
			return null;
		}
	}
}
