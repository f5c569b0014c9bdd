/*
 * Lists the four shader actions as enum values.
 */
namespace ShaderHelperForMac;

internal enum ShaderAction {
    Transparent,
    Fallback,
    Original,
    UseShader
}
