/*
 * Maps a Person row with a single key column, ID.
 */
using System;
using Futil;
namespace Model {
	public class Person {
		[DbKey]
		public Int64 ID { get; set; }
	}
}
