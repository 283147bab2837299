/*
 * Names two places a message type can be: This or P0.
 */
namespace LanlaTra.DataFlow;

public enum MessageTypeLocation
{
	This,
	P0
}
