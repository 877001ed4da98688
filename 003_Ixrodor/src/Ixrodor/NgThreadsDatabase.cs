/*
 * Declares two internal classes with no members.
 */
using System.Collections.Concurrent;

namespace Ixrodor
{
	class NgThreadsDatabase
	{
	}

	class NgThreadsRecord
	{
	}
}
