/*
 * Result callback; T is contravariant, so a Success<object> can be used as a Success<string>.
 */
namespace lorverel.net.HttpRequester
{
    delegate void Success<in T>(T data);
}
