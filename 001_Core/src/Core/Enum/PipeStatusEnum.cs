/*
 * Result of a pipe operation: Success is 0 and Failure is 1.
 */
namespace Core
{
    public enum PipeStatusEnum { Success, Failure }
}
