using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;

namespace Galnevia.Media.Camera;
