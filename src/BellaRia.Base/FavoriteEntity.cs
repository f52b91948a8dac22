/*
 * Sixteen favorite entity kinds numbered 0 to 15, with Avatar as the zero default.
 */
using Elements.Data;

namespace BellaRia.Base;

public enum FavoriteEntity
{
	Avatar,
	Keyboard,
	Camera,
	Home,
	AudioPlayer,
	VideoPlayer,
	VideoStream,
	TextDisplay,
	UrlDisplay,
	AudioStreamController,
	ProgressBar,
	WorldLoadingIndicator,
	NamePlate,
	NoticeDisplay,
	ColorDialog,
	DocumentDisplay
}
