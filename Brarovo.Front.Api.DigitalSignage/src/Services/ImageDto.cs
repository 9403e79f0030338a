/*
 * Holds an image revision and a key-to-string-array map read from JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
	public class ImageDto
	{
		public int revision { get; set; }

		[JsonProperty("images")]
		private JToken imagesToken { get; set; }

		[JsonIgnore]
		public Dictionary<string, string[]> images
		{
			get
			{
				// A missing or non-object token, such as an array, yields an empty map; each read
				// returns a fresh copy.
				if (imagesToken == null || imagesToken.Type != JTokenType.Object)
				{
					return new Dictionary<string, string[]>();
				}

				return imagesToken.ToObject<Dictionary<string, string[]>>();
			}
			set
			{
				imagesToken = JToken.FromObject(value);
			}
		}
	}
}
