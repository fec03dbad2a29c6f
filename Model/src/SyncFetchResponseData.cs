/*
 * Declares an empty type with no members.
 */
namespace Model {
    public class SyncFetchResponseData {
    }
}
