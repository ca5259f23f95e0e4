namespace Sydevan.ALDETIX
{
    /// <summary>
    /// Base of every compiled function and rule snippet: snippets read the global variables G,
    /// the named groups R of the current match, the source S and the rule match M.
    /// </summary>
    public class DynamicBase : IDynamicBase
    {
        public GlobalVariableDictionary G { get; set; }

        public RegExVariableDictionary R { get; set; }

        public IDataSource S { get; set; }

        public DataHandlerRuleMatch M { get; set; }

        GlobalVariableDictionary IDynamicBase.GlobalVariables
        {
            get { return G; }
            set { G = value; }
        }

        RegExVariableDictionary IDynamicBase.RegExVariables
        {
            get { return R; }
            set { R = value; }
        }

        IDataSource IDynamicBase.DataSource
        {
            get { return S; }
            set { S = value; }
        }

        DataHandlerRuleMatch IDynamicBase.RuleMatch
        {
            get { return M; }
            set { M = value; }
        }
    }
}
