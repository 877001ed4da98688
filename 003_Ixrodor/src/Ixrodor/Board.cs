/*
 * Holds only a board's name, set and read freely.
 */
namespace Ixrodor
{
	public class Board
	{
		public string Name { get; set; }
	}
}
