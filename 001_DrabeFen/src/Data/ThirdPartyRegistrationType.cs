/*
 * Lists the two outside sign-in kinds, Facebook and Apple.
 */
namespace DrabeFen.Data
{
    public enum ThirdPartyRegistrationType
    {
        FACEBOOK,
        APPLE
    }
}
