// The T4MVC generated parts that Controllers/T4MVC.cs names but does not hold.
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Web.Mvc;

namespace T4MVC
{
    [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
    public class Dummy
    {
        private Dummy() { }
        public static Dummy Instance = new Dummy();
    }

    [GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
    public class SharedController
    {
        static readonly ViewsClass s_views = new ViewsClass();
        public ViewsClass Views { get { return s_views; } }
        public class ViewsClass
        {
            static readonly _ViewNamesClass s_ViewNames = new _ViewNamesClass();
            public _ViewNamesClass ViewNames { get { return s_ViewNames; } }
            public class _ViewNamesClass
            {
                public readonly string _Layout = "_Layout";
            }
            public readonly string _Layout = "~/Views/Shared/_Layout.cshtml";
        }
    }
}

[GeneratedCode("T4MVC", "2.0"), DebuggerNonUserCode]
internal class T4MVC_System_Web_Mvc_ActionResult : ActionResult, IT4MVCActionResult
{
    public T4MVC_System_Web_Mvc_ActionResult(string area, string controller, string action, string protocol = null)
    {
        this.InitMVCT4Result(area, controller, action, protocol);
    }

    public override void ExecuteResult(ControllerContext context) { }

    public string Controller { get; set; }
    public string Action { get; set; }
    public string Protocol { get; set; }
    public System.Web.Routing.RouteValueDictionary RouteValueDictionary { get; set; }
}
