/*
 * Classifies an owner id by its case-sensitive prefix: M- is machine, U- is user and G- is group.
 * Null or any other prefix yields INVALID.
 */
using System;

namespace BellaRia.Base;

public static class IdUtil
{
	public static OwnerType GetOwnerType(string? id)
	{
		if (id == null)
		{
			return OwnerType.INVALID;
		}
		if (id.StartsWith("M-"))
		{
			return OwnerType.Machine;
		}
		if (id.StartsWith("U-"))
		{
			return OwnerType.User;
		}
		if (id.StartsWith("G-"))
		{
			return OwnerType.Group;
		}
		return OwnerType.INVALID;
	}
}
