using System.Runtime.CompilerServices;

// The tests check the rules of the add-in's internal classes (usage and Pulse logging).
[assembly: InternalsVisibleTo("Pelbedex.TM1.Tests")]
