/*
 * Marks a character as the player, a free enemy, or a possessed enemy.
 */
namespace PsiKeepers
{
    public enum CharacterType
    {
        Player,
        Enemy,
        EnemyPosessed,
    };
}
