/*
 * Declares the two requests a host can send, each carrying one agent event, serialized through the
 * choice-type JSON converter.
 */
using Pine.Json;
using System.Text.Json.Serialization;

namespace BotLab.Client.BotInterface;

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record FromHostRequest
{
	public record ApplyEventOnMainBranchRequest(AgentEvent AgentEvent)
		: FromHostRequest;

	public record TestEventOnMainBranchRequest(AgentEvent AgentEvent)
		: FromHostRequest;
}
