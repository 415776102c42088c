/*
 * Table-of-contents item as the viewer sends it. JsonPropertyName ties each camel-case key to a
 * PascalCase property, and WPFContentItem.FromSimpleItem copies it field by field.
 */
using System.Text.Json.Serialization;

namespace Cyvelio
{
	public class SimpleContentItem
	{

        [JsonPropertyName("id")] 
		public string Id { get; set; }

		[JsonPropertyName("parentId")]
		public string ParentId { get; set; }

		[JsonPropertyName("type")]
		public string Type { get; set; }

		[JsonPropertyName("name")]
		public string Name { get; set; }

		[JsonPropertyName("visibleName")]
		public string VisibleName { get; set; }

		[JsonPropertyName("url")]
		public string URL { get; set; }

		[JsonPropertyName("checked")]
		public bool Checked { get; set; }

		[JsonPropertyName("selected")]
		public bool Selected { get; set; }

		[JsonPropertyName("expanded")]
		public bool Expanded { get; set; }

		[JsonPropertyName("focused")]
		public bool Focused { get; set; }

		[JsonPropertyName("mapLayerId")]
		public string MapLayerId { get; set; }

		/// <summary>
		/// Nullable, so a missing objectId stays null instead of 0.
		/// </summary>
		[JsonPropertyName("objectId")]
		public long? ObjectId { get; set; }

		[JsonPropertyName("isFeatureLayer")]
		public bool isFeatureLayer { get; set; }

		/// <summary>
		/// The parameterless constructor lets System.Text.Json create instances before setting
		/// properties.
		/// </summary>
		public SimpleContentItem()
		{

		}

	}
}
