/*
 * Maps a Suggestion row with a single key column, ID.
 */
using System;
using Futil;
namespace Model {
	public class Suggestion {
		[DbKey]
		public Int64 ID { get; set; }
	}
}
