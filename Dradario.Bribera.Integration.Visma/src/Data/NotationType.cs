/*
 * Enum with two members, ZReport fixed at 0 and Receipt at 1.
 */
namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    public enum NotationType
    {
        ZReport = 0,
        Receipt = 1
    }
}
