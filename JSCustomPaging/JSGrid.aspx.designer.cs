namespace JSCustomPaging {
    
    
    public partial class JSGrid {
        
        /// <summary>
        /// form1 control.
        /// </summary>
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        
        /// <summary>
        /// hdnStartingIndex control.
        /// </summary>
        protected global::System.Web.UI.WebControls.HiddenField hdnStartingIndex;
        
        /// <summary>
        /// hdnEndingIndex control.
        /// </summary>
        protected global::System.Web.UI.WebControls.HiddenField hdnEndingIndex;
        
        /// <summary>
        /// hdnCurrentPage control.
        /// </summary>
        protected global::System.Web.UI.WebControls.HiddenField hdnCurrentPage;
        
        /// <summary>
        /// hdnLastPage control.
        /// </summary>
        protected global::System.Web.UI.WebControls.HiddenField hdnLastPage;
        
        /// <summary>
        /// hdnSortingOrder control.
        /// </summary>
        protected global::System.Web.UI.WebControls.HiddenField hdnSortingOrder;
    }
}
