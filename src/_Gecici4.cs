// TEMPORARY declarations so src compiles while issue 4 is written; each member moves to its real place and leaves this file.
using CY.Veri;
namespace PotaBasi;
public static partial class Pb
{
}
