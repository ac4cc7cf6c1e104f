/*
 * Callback taking an error message; without a modifier it is internal.
 */
namespace lorverel.net.HttpRequester
{
    delegate void Error(string errMsg);
}
