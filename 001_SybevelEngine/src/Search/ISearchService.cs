namespace Sybevel.Engine.Search;
