/*
 * Numbers catalog diagnostic kinds upward from 1, so zero matches no member.
 */
namespace EvraFen.Shared.Catalog;

internal enum CatalogDiagnosticCode { JsonSyntax = 1, Schema, DuplicateId, Guardrail, TargetConflict, Rule, UnknownReference }
