/*
 * Answers command and status queries with fixed values: every command is accepted, the operator
 * always reports alive, and both identity queries return the same constant.
 */
using Newtonsoft.Json.Linq;

namespace Core
{
    public class CommandOperator
    {
        #region Constructor and Destructor

        public CommandOperator()
        {

        }

        #endregion

        #region Check Function

        public bool CommandHandler(string aCommandString)
        {
            return true;
        }

        public bool IsAlive()
        {
            return true;
        }
        public string UserId()
        {
            return "A123456789";
        }
        public string Account()
        {
            return "A123456789";
        }

        #endregion
    }
}
