/*
 * One step of an action or one item of system status, as shown to the user: what it is, whether it
 * is still running and whether it failed.
 */
namespace Syvivel.Models
{
    public class ActionStep(string key, string category, string title, string description, bool inProgress, bool hasError)
    {
        /// <summary>
        /// Identifies the step, so a later report about the same thing replaces this one.
        /// </summary>
        public string Key { get; } = key;

        public string Category { get; } = category;

        public string Title { get; } = title;

        public string Description { get; } = description;

        public bool InProgress { get; } = inProgress;

        public bool HasError { get; } = hasError;
    }
}
