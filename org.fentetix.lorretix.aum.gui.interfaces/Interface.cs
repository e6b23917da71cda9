/*
 * Asks the user a question through any IInteractiveInterface implementation: the static adapter
 * methods forward the call and turn an exception from the implementation into a logged error and a
 * Cancel result.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using log4net;

namespace org.fentetix.lorretix.aum.gui.interfaces
{
    public interface IInteractiveInterface
    {
        DialogResult GetUserResponse(string question);
        DialogResult GetUserResponse(string question, string caption);
    }

    public class InterfaceAdapter
    {
        private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public static DialogResult GetUserResponse(IInteractiveInterface userInterface, string question)
        {
            try
            {
                return userInterface.GetUserResponse(question);
            }
            catch (Exception e)
            {
                myLog.Error("Failed to query user for question (question: \"" + question + "\").", e);
                // Cancel lets callers treat a failed prompt like a declined one; a null
                // userInterface also lands here, since the resulting NullReferenceException is
                // caught.
                return DialogResult.Cancel;
            }
        }

        public static DialogResult GetUserResponse(IInteractiveInterface userInterface, string question, string caption)
        {
            try
            {
                return userInterface.GetUserResponse(question, caption);
            }
            catch (Exception e)
            {
                // Only the question is logged, not the caption.
                myLog.Error("Failed to query user for question (question: \"" + question + "\").", e);
                return DialogResult.Cancel;
            }
        }
    }
}
