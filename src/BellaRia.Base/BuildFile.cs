/*
 * One file of a build variant (BuildVariant.Files). No member of it is read or written in this
 * library.
 */
namespace BellaRia.Base;

public class BuildFile
{
}
