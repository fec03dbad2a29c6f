/*
 * Carries an id, a name and an integer trigger code, with no library name.
 */
namespace Model {
    public class ExtendPro {
        public int ID { get; set; }
        public string NAME { get; set; }
        public int TRIGGER { get; set; } 
    }
}
