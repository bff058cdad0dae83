/*
 * Position priority levels with explicit values: Normal is 1 and High is 3.
 */
namespace Core
{
    public enum PositionPriority
    {
        High = 3,
        Normal = 1
    }
}
