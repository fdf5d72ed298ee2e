/*
 * Newtonsoft serializes these as the strings "teams" and "zoom". None has no EnumMember value, so
 * it is written by its name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace dalviNo.Models.RallaRen {

	[JsonConverter(typeof(StringEnumConverter))]
	public enum WaitingRoomType {

		[EnumMember(Value = "teams")]
		Teams,

		[EnumMember(Value = "zoom")]
		Zoom,
		None
	}

}
