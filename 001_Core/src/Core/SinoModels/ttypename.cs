/*
 * Three members with implicit values 0, 1 and 2 in declaration order; reordering them changes
 * their numbers.
 */
namespace Core.SinoModels
{
    public enum ttypename
    {
        現股,
        融資,
        融券
    }
}
