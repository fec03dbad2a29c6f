/*
 * Describes a plugin by id, name, library name and trigger code.
 */
namespace Model {
	public class ExtendPlugin {
		public int ID { get; set; }       //id
		public string NAME { get; set; }    //插件名称
		public string DLLNAME { get; set; }   //插件库名
		public int TRIGGER { get; set; }    //触发时机（0，加载窗体；1，运行业务；2，保存之前；3，保存之后）
	}
}
