/*
 * Defines the concrete entitlement kinds and how two entries of one kind merge. Counted kinds add
 * their counts, badges only when their BadgeType matches; tiered kinds keep the higher enum value
 * and take the origins of whichever entry supplied it; kinds without data merge only origins.
 * CombineWith returns false, changing nothing, when the other entry is a different kind.
 * SanitizeOrRemove returns true for the counted and data-less kinds and false for badges,
 * shoutouts and credits.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Text.Json.Serialization;

namespace BellaRia.Base
{
	public class ExitMessageEntitlement : Entitlement
	{
		/// <summary>
		/// The only kind in this file that reports itself as lifetime; the rest keep the base
		/// default of false.
		/// </summary>
		public override bool IsLifetime => true;
		[JsonProperty(PropertyName = "messageCount")]
		[JsonPropertyName("messageCount")]
		public int MessageCount { get; set; }

		public override string FriendlyDescription
		{
			get
			{
				// Exactly 1 gives the singular wording; any other count, including 0 or a negative
				// one, uses the plural form with the number.
				if (MessageCount == 1)
					return "Custom Exit Message";
				return $"{MessageCount} Custom Exit Messages";
			}
		}

		public override bool CombineWith(Entitlement other)
		{
			if (other is ExitMessageEntitlement otherMessage)
			{
				// Counts add up, e.g. 2 messages combined with 3 give 5, and the other entry's
				// origins are unioned into this entry's set.
				MessageCount += otherMessage.MessageCount;
				MergeEntitlementOriginsFrom(other);
				return true;
			}
			return false;
		}

		public override bool SanitizeOrRemove() => true; // we don't need to keep it since we communicate this once it's acquired and then wait until it's consumed
	}

	public class GroupCreationEntitlement : Entitlement
	{
		[JsonProperty(PropertyName = "groupCount")]
		[JsonPropertyName("groupCount")]
		public int GroupCount { get; set; }

		public override bool CombineWith(Entitlement otherGroup)
		{
			if (otherGroup is GroupCreationEntitlement otherShared)
			{
				// Same summing rule as exit messages: 1 group combined with 2 gives "3 shared
				// groups" in the description.
				GroupCount += otherShared.GroupCount;
				MergeEntitlementOriginsFrom(otherGroup);
				return true;
			}
			return false;
		}

		[System.Text.Json.Serialization.JsonIgnore]
		public override string FriendlyDescription
		{
			get
			{
				if (GroupCount == 1)
					return "1 shared group";
				return $"{GroupCount} shared groups";
			}
		}

		public override bool SanitizeOrRemove() => true; // we don't need to keep it since we communicate this once it's acquired and then wait until it's consumed
	}

	public class BadgeEntitlement : Entitlement
	{
		[JsonProperty(PropertyName = "badgeType")]
		[JsonPropertyName("badgeType")]
		[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
		[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
		public BadgeType BadgeType { get; set; }

		[JsonProperty(PropertyName = "badgeCount")]
		[JsonPropertyName("badgeCount")]
		public int BadgeCount { get; set; }

		[System.Text.Json.Serialization.JsonIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public override string FriendlyDescription
		{
			get
			{
				// Only Static2D and Model have wording; any other BadgeType makes reading this
				// property throw.
				switch (BadgeType)
				{
					case BadgeType.Static2D:
						if (BadgeCount == 1)
							return $"1 custom badge";
						else
							return $"{BadgeCount} custom badges";
					case BadgeType.Model:
						if (BadgeCount == 1)
							return $"1 custom 3D badge";
						else
							return $"{BadgeCount} custom 3D badges";
					default:
						throw new NotImplementedException("Invalid badge type: " + BadgeType.ToString());
				}
			}
		}

		public override bool CombineWith(Entitlement other)
		{
			// Badges of different types never merge: a Static2D entry offered a Model entry
			// returns false and both keep their counts.
			if (other is BadgeEntitlement otherBadge && BadgeType == otherBadge.BadgeType)
			{
				BadgeCount += otherBadge.BadgeCount;
				MergeEntitlementOriginsFrom(other);
				return true;
			}
			return false;
		}

		public override bool SanitizeOrRemove() => false; // this is a persistent one
	}

	public class LaunchShoutOutEntitlement : Entitlement
	{
		[JsonProperty(PropertyName = "shoutoutType")]
		[JsonPropertyName("shoutoutType")]
		[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
		[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
		public LaunchShoutoutType ShoutoutType { get; set; }

		public override string FriendlyDescription
		{
			get
			{
				switch (ShoutoutType)
				{
					case LaunchShoutoutType.TextSmall:
						return "Small shoutout in our launch posts";
					case LaunchShoutoutType.TextLarge:
						return "Bigger shoutout in our launch posts";
					case LaunchShoutoutType.Verbal:
						return "Verbal shoutout in our launch videos";
					case LaunchShoutoutType.Sponsor:
						return "A big sponsor shoutout for launch";
					default:
						throw new NotImplementedException("Unsupported shoutout type: " + ShoutoutType.ToString());
				}
			}
		}

		public override bool CombineWith(Entitlement other)
		{
			if (other is LaunchShoutOutEntitlement otherShoutOut)
			{
				// Tiers compare by the enum's numeric values; an equal or lower incoming tier
				// leaves this entry's type and origins as they were.
				if (otherShoutOut.ShoutoutType > this.ShoutoutType)
				{
					this.ShoutoutType = otherShoutOut.ShoutoutType;
					ReplaceEntitlementOriginsFrom(other); // this is one of the primary reasons for having these origins to begin with
				}

				return true; // always combine since we want to replace origins
			}
			return false;
		}

		public override bool SanitizeOrRemove() => false; // once obtained, valid through the session
	}

	public class CreditsEntitlement : Entitlement
	{
		[JsonProperty(PropertyName = "creditType")]
		[JsonPropertyName("creditType")]
		[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
		[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
		public CreditType CreditType { get; set; }
		public override string FriendlyDescription
		{
			get
			{
				switch (CreditType)
				{
					case CreditType.Basic:
						return "Basic text credit";
					case CreditType.Prominent:
						return "Prominent text credit";
					case CreditType.Spoken:
						return "Spoken credit in videos/streams or prominent text";
					case CreditType.Sponsor:
						return "Sponsor credit (spoken shoutout + text)";
					default:
						throw new NotImplementedException("Unsupported credit type: " + CreditType.ToString());
				}
			}
		}

		public override bool CombineWith(Entitlement other)
		{
			if (other is CreditsEntitlement otherCredits)
			{
				// Same rule as shoutouts: a greater CreditType replaces this one along with its
				// origins, otherwise nothing changes, and the result is true either way.
				if (otherCredits.CreditType > this.CreditType)
				{
					this.CreditType = otherCredits.CreditType;
					ReplaceEntitlementOriginsFrom(other);
				}
				return true;
			}
			return false;
		}

		public override bool SanitizeOrRemove() => false;
	}

	public class HeadlessServerEntitlement : Entitlement
	{
		/// <summary>
		/// Fixed text; this entitlement carries no data of its own beyond its origins.
		/// </summary>
		public override string FriendlyDescription => "Headless Server Access (send /headlessCode to Resonite in Contacts list to get the current code)";

		public override bool CombineWith(Entitlement other)
		{
			// Any two headless entries merge into one that holds the union of their origins.
			if (other is HeadlessServerEntitlement)
			{
				MergeEntitlementOriginsFrom(other);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true like the counted kinds, so this entry is not kept past the initial sync.
		/// </summary>
		public override bool SanitizeOrRemove() => true;
	}


	public class DeleteRecoveryEntitlement : Entitlement
	{
		public override bool CombineWith(Entitlement other)
		{
			// As with the headless kind, duplicates collapse into one entry with the combined
			// origins.
			if (other is DeleteRecoveryEntitlement)
			{
				MergeEntitlementOriginsFrom(other);
				return true;
			}
			return false;
		}

		[System.Text.Json.Serialization.JsonIgnore]
		public override string FriendlyDescription => "Automated deleted item/world recovery command";

		public override bool SanitizeOrRemove() => true;
	}
}
