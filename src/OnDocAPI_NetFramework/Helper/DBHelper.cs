/*
 * Stores the connection string given to its constructor in a private field and exposes nothing
 * else.
 */
using Model;
using System.Data.SqlClient;
using System.Net.Http;
using Newtonsoft.Json;

namespace OnDocAPI_NetFramework.Helper
{
    public class DBHelper
    {

        private string connectionstring = "";
        public DBHelper(string connectionstring)
        {
            this.connectionstring = connectionstring;
        }
    }
}
