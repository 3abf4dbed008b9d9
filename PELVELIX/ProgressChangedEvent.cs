/*
 * Delegate type for the progress notifications raised during block writes.
 */
namespace PELVELIX
{
    public delegate void ProgressChangedEvent(object sender, ProgressChangedDetails e);
}
