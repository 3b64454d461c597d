/*
 * Action record naming a power setting by subgroup and setting GUIDs with an optional, nullable
 * scheme, plus a side and an unsigned value.
 */
using System;

namespace EvraFen.Core.Model;

public sealed record PowerSettingAction(Guid? Scheme, Guid Subgroup, Guid Setting, PowerSide Side, uint Value) : ActionDefinition;
