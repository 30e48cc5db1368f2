/*
 * Upload kinds with explicit values from one, so a default zero matches no named member.
 */
namespace API_NetFramework.Controllers
{
    public enum uploadtype
    {
        fast = 1,
        slow = 2,
        docupload = 3,
        revision = 4
    }
}
