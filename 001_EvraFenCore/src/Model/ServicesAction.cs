/*
 * Three action records, each holding one string parameter and deriving from ActionDefinition.
 */
namespace EvraFen.Core.Model;

public sealed record DnsServersAction(string ProviderParameter) : ActionDefinition;
public sealed record StartupItemsAction(string ItemsParameter) : ActionDefinition;
public sealed record SearchExclusionsAction(string FoldersParameter) : ActionDefinition;
