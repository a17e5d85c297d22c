/*
 * Base for the service's singleton pages. It provides a shared logger, one lock object that every
 * subclass uses to create its instance, a view-model DataContext, and overridable show, hide and
 * close hooks.
 */
using dmService.Pages;
using NLog;
using System;

namespace dmService.Pages
{
    public class Page_Base
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        protected static Object locker = new Object();

        protected object DataContext { get; set; }

        public virtual void ShowPage()
        {
        }


        public virtual void ClosePage()
        {
        }


        public virtual void HidePage()
        {
        }
    }
}
