/*
 * Plain data holder for one calculated item in a report: id, name, integer type, expression text
 * and sort position.
 */
namespace Model {
	public class CALCU_TITLE {
		public int ID { get; set; }
		public string NAME { get; set; }
		public int TYPE { get; set; }
		public string EXP { get; set; }
		public int SORT { get; set; }
	}
}
