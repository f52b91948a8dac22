/*
 * Checks the build model: how a variant descriptor becomes an id string and a variant id, that a
 * build channel keeps its config id when one JSON library writes it and the other reads it, and
 * how build types split into graphical, headless and app clients. Each test builds its descriptor
 * through Descriptor, which gets the VersionNumber by deserializing the version text as a JSON
 * string.
 */
using Elements.Core;
using Newtonsoft.Json;
using Xunit;

namespace BellaRia.Base.Tests;

public class BuildModelTests
{
	/// <summary>
	/// The version is wrapped in quotes so Newtonsoft reads it as a JSON string value; for example,
	/// 2025.1.2 becomes the JSON text "2025.1.2".
	/// </summary>
	private static AppBuildVariantDescriptor Descriptor(string version, BuildPlatform platform, BuildType type) => new()
	{
		VersionNumber = JsonConvert.DeserializeObject<VersionNumber>($"\"{version}\""), Platform = platform, BuildType = type,
	};

	[Fact]
	public void IdString_IsVersionPlatformThenBuildType()
	{
		var d = Descriptor("2025.1.2", BuildPlatform.Linux_x64, BuildType.HeadlessClient);
		// Without the version, the id is platform then build type joined by a hyphen. Passing true
		// puts the version first, and the second argument replaces the separator throughout, as
		// the underscore case shows.
		Assert.Equal("Linux_x64-HeadlessClient", d.GetIdString(false));
		Assert.Equal("2025.1.2-Linux_x64-HeadlessClient", d.GetIdString(true));
		Assert.Equal("2025.1.2_Linux_x64_HeadlessClient", d.GetIdString(true, "_"));
	}

	[Theory]
	[InlineData("2025.1.3", BuildPlatform.Linux_x64, BuildType.HeadlessClient)]
	[InlineData("2025.1.2", BuildPlatform.Windows_x64, BuildType.HeadlessClient)]
	[InlineData("2025.1.2", BuildPlatform.Linux_x64, BuildType.ServerClient)]
	public void VariantId_ChangesWithVersionPlatformAndType(string version, BuildPlatform platform, BuildType type)
	{
		// Each call builds a fresh AppBuildVariant, so equal ids from two instances show that
		// VariantId depends only on the descriptor's values.
		string Id(string v, BuildPlatform p, BuildType t) => new AppBuildVariant { Descriptor = Descriptor(v, p, t) }.VariantId;
		var id = Id("2025.1.2", BuildPlatform.Linux_x64, BuildType.HeadlessClient);
		Assert.Equal(id, Id("2025.1.2", BuildPlatform.Linux_x64, BuildType.HeadlessClient));
		// Each data row differs from the baseline in exactly one of version, platform or build
		// type, so each of them must change the id on its own.
		Assert.NotEqual(id, Id(version, platform, type));
	}

	[Fact]
	public void Channel_KeepsConfigIdAcrossSerializers()
	{
		var channel = new BuildChannel
		{
			ChannelId = BuildChannel.GenerateChannelId, BuildReferenceType = BuildReferenceType.VersionNumber, BuildId = "2025.1.2",
			ConfigReferenceType = ConfigReferenceType.ConfigId, ConfigId = "U-owner:cfg",
		};
		// The round trip runs both ways: Newtonsoft writes and System.Text.Json reads, then the
		// reverse. IsValid must still be true, so the reference types and ids survive either
		// pairing.
		var viaNewtonsoft = System.Text.Json.JsonSerializer.Deserialize<BuildChannel>(JsonConvert.SerializeObject(channel));
		var viaSystemText = JsonConvert.DeserializeObject<BuildChannel>(System.Text.Json.JsonSerializer.Serialize(channel));
		Assert.Equal(("U-owner:cfg", true), (viaNewtonsoft.ConfigId, viaNewtonsoft.IsValid));
		Assert.Equal(("U-owner:cfg", true), (viaSystemText.ConfigId, viaSystemText.IsValid));
	}

	[Theory]
	[InlineData(BuildType.ServerClient, true, false)]
	[InlineData(BuildType.AppMonitorClient, true, false)]
	[InlineData(BuildType.AppMonitorHeadlessClient, false, true)]
	[InlineData(BuildType.HeadlessClient, false, true)]
	[InlineData(BuildType.HeadlessNet, false, false)]
	public void BuildType_ClientKinds(BuildType type, bool graphical, bool headless)
	{
		// HeadlessNet is neither graphical nor headless, so it is not an app client. IsAppClient
		// must equal the OR of the other two flags.
		Assert.Equal(graphical, type.IsGraphicalClient());
		Assert.Equal(headless, type.IsHeadless());
		Assert.Equal(graphical || headless, type.IsAppClient());
	}
}
