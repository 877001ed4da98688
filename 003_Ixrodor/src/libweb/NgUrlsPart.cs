/*
 * Declares eight named values, numbered implicitly from Whole as 0 through Query as 7.
 */
namespace Ixrodor {
    internal enum NgUrlsPart {
        Whole,
        Sock,
        Host,
        Port,
        Path,
        File,
        Dir,
        Query}}
