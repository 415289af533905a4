/*
 * Level a Nintex constant applies at, from web up to farm.
 */
namespace Pelmetro.WebService.Entities
{
    public enum WorkflowConstantScope
    {
        Web = 0,
        SiteCollection,
        Farm
    }
}
