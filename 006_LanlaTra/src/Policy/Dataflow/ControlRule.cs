/*
 * Describes a method-level security control (validator or sanitizer) as a dataflow rule with its
 * own tag list, and builds such rules from policy XML. CreateFromXml turns one tag-list node into
 * one rule per child "method" node, and all of them share the node's id, tags and tag command.
 * IsValid lets callers drop rules whose source or target attribute was missing.
 */
using System.Collections.Generic;
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using System.Xml;
using DalteNo.Logs;


namespace LanlaTra.Policy.Dataflow
{
    public class ControlRule : DataFlowRule
    {
        public string[] Tags { get; set; }


        public override string ActionCategory => "ControlRule";

        public ControlRule( string name, CommonRuleDetails ruleDetails, string[] tags, DataPointer target, DataPointer[] sources, TagCommand tagCommand, StackDenylist stackDenyList ) :
            base( name, ruleDetails, SensorEventType.METHOD, sources, target, tagCommand, stackDenyList, OperationType.None )
        {
            Tags = tags;
        }

        /// <summary>
        /// False when CreateFromXml met an empty or absent source or target attribute, because the
        /// DataPointer factories return null in that case.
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

        internal static List<ControlRule> CreateFromXml( XmlNode tagListNode )
        {
            // The "id" attribute must be present, since its value is read directly without a null
            // check.
            string ruleName = tagListNode.Attributes["id"].Value;

            string[] tags = EventTags.CreateTagListFromXml( tagListNode, "tags" );
            // An empty tag list is only logged; the rules are still built with no tags.
            if( tags.Length == 0 )
            {
                Logging.GlobalLogger.Warn( "Empty tag found for control rule with name:{0}", ruleName );
            }
            
            // The match is case-sensitive. Example: an id of "custom-validators" gives
            // CONTROL_VALIDATOR, and any id without the substring "validators" falls to
            // CONTROL_SANITIZER.
            TagCommand tagCommand = ruleName.Contains( "validators" ) ?
                TagCommand.CONTROL_VALIDATOR :
                TagCommand.CONTROL_SANITIZER;

            var controlRules = new List<ControlRule>();

            foreach( XmlNode methodNode in tagListNode.SelectNodes( "method" ) )
            {
                var ruleDetails = CommonRuleDetails.CreateFromXml( methodNode );

                DataPointer target = DataPointer.CreateTarget( XmlUtils.GetAttributeValue( methodNode, "target" ) );
                DataPointer[] source = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue( methodNode, "source" ) );

                StackDenylist stackDenyList = StackDenylist.CreateFromXml( methodNode );

                controlRules.Add( new ControlRule( ruleName, ruleDetails, tags, target, source, tagCommand, stackDenyList ) );
            }

            return controlRules;
        }
    }
}
