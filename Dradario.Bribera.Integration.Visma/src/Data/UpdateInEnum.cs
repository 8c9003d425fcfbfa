/*
 * Enum with three members, Central, Visma and None, implicitly numbered 0, 1, 2.
 */
namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    public enum UpdateInEnum
    {
        Central,
        Visma,
        None
    }
}
