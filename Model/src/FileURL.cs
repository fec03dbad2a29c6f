namespace Model {
	/// <summary>
	/// The answer to an upload: the stored file's names, its address and the Ot_Affix row.
	/// </summary>
	public class FileURL {
		public int id { get; set; }
		public int status { get; set; }
		public string msg { get; set; }
		public string affixguid { get; set; }
		public string currname { get; set; }
		public string origname { get; set; }
		public string thuname { get; set; }
		public string url { get; set; }
		public string ext { get; set; }
		public int isimg { get; set; }
		public int width { get; set; }
	}
}
