/*
 * An empty interface that declares no members.
 */
namespace Oblatix.ManicTime.Server.Links;

public interface IUris;
