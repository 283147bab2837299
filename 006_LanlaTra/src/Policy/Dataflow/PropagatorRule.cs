/*
 * Defines a propagator rule that carries data-flow from a method's sources to its target under a
 * TagCommand. The rule's name is the method signature. CreateFromXml builds one rule from a policy
 * node, and IsValid reports whether both endpoints were parsed.
 */
using DalteNo.Model;
using DalteNo.Utilities;
using LanlaTra.Policy.Dataflow;
using System;
using System.Security;
using System.Xml;

namespace LanlaTra.Policy.Dataflow
{
    public class PropagatorRule : DataFlowRule
    {
        public override string ActionCategory => "PropagatorRule";

        public PropagatorRule( CommonRuleDetails ruleDetails, DataPointer [] sources, DataPointer target, TagCommand command, StackDenylist stackDenyList, OperationType operation = OperationType.None ) :
            base( ruleDetails.MethodSignature, ruleDetails, SensorEventType.NONE, sources, target, command, stackDenyList, operation )
        {
        }

        /// <summary>
        /// False when the source or target attribute was empty, because the DataPointer factories
        /// return null in that case.
        /// </summary>
        public bool IsValid()
        {
            if( Sources == null )
            {
                return false;
            }
            if( Target == null )
            {
                return false;
            }
            return true;
        }


        public static PropagatorRule CreateFromXml( XmlNode node )
        {
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml( node );

            // The "command" attribute is read directly, so a missing attribute throws here. An
            // empty one raises ArgumentException.
            string commandString = node.Attributes["command"].Value;
            if( string.IsNullOrEmpty( commandString ) )
            {
                throw new ArgumentException("PropagatorRule is missing command.");
            }

            // Enum.Parse is case-sensitive here and throws ArgumentException for text that names
            // no TagCommand member.
            TagCommand tagCommand = (TagCommand) Enum.Parse( typeof(TagCommand), commandString );

            DataPointer[] sources = DataPointer.CreateSourceList( XmlUtils.GetAttributeValue( node, "source" ) );
            DataPointer target = DataPointer.CreateTarget( XmlUtils.GetAttributeValue( node, "target" ) );

            StackDenylist stackDenyList = StackDenylist.CreateFromXml( node );

            // A missing or unknown operation attribute gives OperationType.None.
            OperationType operation = OperationHelper.GetOperationFromXml( node );
            
            return new PropagatorRule( ruleDetails, sources, target, tagCommand, stackDenyList, operation );
        }
    }
}
