/// <summary>
/// the native state of a task, pointed to by SPFTask.state
/// </summary>
internal struct TaskState
{
}
