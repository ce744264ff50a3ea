using CyriBex.Core;

namespace CyriBex.Creatures.Content
{
}
