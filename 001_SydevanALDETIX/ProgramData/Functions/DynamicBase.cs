namespace Sydevan.ALDETIX
{
    /// <summary>
    /// The class every function file adds its methods to, and that every rule snippet derives
    /// from. This file can't be deleted from the function editor.
    /// </summary>
    public partial class DynamicUser : DynamicBase
    {
        public DynamicBase ToDynamicBase()
        {
            return this;
        }
    }
}
