/*
 * Handler type for the DatabaseCounted and TableCounted progress events of T4Generator, each
 * carrying a count.
 */
namespace T4MVCGen.Core
{
    public delegate void CountUpdate(object sender, CountEventArgs e);
}
