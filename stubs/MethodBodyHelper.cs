// Stand-in for MethodBodyHelper of the modified Mono.Cecil that the add-in was built with, which no
// registry serves: a working replacement that lays a method body out as ECMA-335 II.25.4 lays it out
// in a file, and reads such bytes back into the body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace Mono.Cecil.Cil
{
	public static class MethodBodyHelper
	{
		/// <summary>
		/// Every opcode by its value: 0x00-0xE0 for one byte, 0xFE00-0xFEFF for two.
		/// </summary>
		static readonly Dictionary<int, OpCode> opCodes = typeof(OpCodes).GetFields()
			.Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value & 0xFFFF);

		public static byte[] ToBytes(MethodDefinition method)
		{
			if (!method.HasBody) return new byte[0];
			var body = method.Body;
			var offsets = new Dictionary<Instruction, int>();
			int size = 0;
			foreach (var instruction in body.Instructions) {
				offsets[instruction] = size;
				size += instruction.GetSize();
			}
			Func<Instruction, int> at = i => i == null ? size : offsets[i];
			Dictionary<int, string> strings = null;
			Dictionary<string, uint> typeSpecs = null;
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream);
			if (size < 64 && body.MaxStackSize <= 8 && !body.HasVariables && !body.HasExceptionHandlers) {
				writer.Write((byte)(size << 2 | 2));
			} else {
				writer.Write((ushort)(0x3003 | (body.InitLocals ? 0x10 : 0) | (body.HasExceptionHandlers ? 0x8 : 0)));
				writer.Write((ushort)body.MaxStackSize);
				writer.Write(size);
				writer.Write(body.LocalVarToken.ToUInt32());
			}
			foreach (var instruction in body.Instructions) {
				var opCode = instruction.OpCode;
				object operand = instruction.Operand;
				int next = offsets[instruction] + instruction.GetSize();
				if (opCode.Size == 2) writer.Write((byte)(opCode.Value >> 8));
				writer.Write((byte)opCode.Value);
				switch (opCode.OperandType) {
					case OperandType.InlineNone:
						break;
					case OperandType.ShortInlineBrTarget:
						writer.Write((sbyte)(at((Instruction)operand) - next));
						break;
					case OperandType.InlineBrTarget:
						writer.Write(at((Instruction)operand) - next);
						break;
					case OperandType.InlineSwitch:
						var targets = (Instruction[])operand;
						writer.Write(targets.Length);
						foreach (var target in targets) writer.Write(at(target) - next);
						break;
					case OperandType.InlineString:
						strings = strings ?? UserStrings(method.Module);
						int offset = strings.FirstOrDefault(s => s.Value == (string)operand).Key;
						if (offset == 0) throw new InvalidOperationException("String not in the #US heap: " + operand);
						writer.Write(0x70000000 | offset);
						break;
					case OperandType.ShortInlineI:
						writer.Write(unchecked((byte)Convert.ToInt32(operand)));
						break;
					case OperandType.InlineI:
						writer.Write((int)operand);
						break;
					case OperandType.InlineI8:
						writer.Write((long)operand);
						break;
					case OperandType.ShortInlineR:
						writer.Write((float)operand);
						break;
					case OperandType.InlineR:
						writer.Write((double)operand);
						break;
					case OperandType.ShortInlineVar:
						writer.Write((byte)((VariableDefinition)operand).Index);
						break;
					case OperandType.InlineVar:
						writer.Write((ushort)((VariableDefinition)operand).Index);
						break;
					case OperandType.ShortInlineArg:
						writer.Write((byte)ArgumentIndex(method, operand));
						break;
					case OperandType.InlineArg:
						writer.Write((ushort)ArgumentIndex(method, operand));
						break;
					default:
						var generic = operand as GenericParameter;
						if (generic != null) typeSpecs = typeSpecs ?? TypeSpecs(method.Module);
						writer.Write(generic == null ? ((IMetadataTokenProvider)operand).MetadataToken.ToUInt32() : TypeSpecToken(typeSpecs, generic));
						break;
				}
			}
			if (body.HasExceptionHandlers) {
				while (stream.Length % 4 != 0) writer.Write((byte)0);
				writer.Write(0x41 | (4 + 24 * body.ExceptionHandlers.Count) << 8);
				foreach (var handler in body.ExceptionHandlers) {
					writer.Write((int)handler.HandlerType);
					writer.Write(at(handler.TryStart));
					writer.Write(at(handler.TryEnd) - at(handler.TryStart));
					writer.Write(at(handler.HandlerStart));
					writer.Write(at(handler.HandlerEnd) - at(handler.HandlerStart));
					if (handler.HandlerType == ExceptionHandlerType.Filter)
						writer.Write(at(handler.FilterStart));
					else
						writer.Write(handler.CatchType == null ? 0 : handler.CatchType.MetadataToken.ToUInt32());
				}
			}
			return stream.ToArray();
		}

		public static void FromBytes(MethodDefinition method, byte[] bytes)
		{
			var body = method.Body;
			var module = method.Module;
			var reader = new BinaryReader(new MemoryStream(bytes));
			int flags = reader.ReadByte(), maxStack = 8, codeSize, start = 1;
			uint localToken = 0;
			if ((flags & 3) != 2) {
				flags |= reader.ReadByte() << 8;
				maxStack = reader.ReadUInt16();
				codeSize = reader.ReadInt32();
				localToken = reader.ReadUInt32();
				start = (flags >> 12) * 4;
				reader.BaseStream.Position = start;
			} else {
				codeSize = flags >> 2;
				flags = 0;
			}
			var variables = localToken == body.LocalVarToken.ToUInt32() ? body.Variables.ToList()
				: localToken == 0 ? new List<VariableDefinition>()
				: module.GetTypes().SelectMany(t => t.Methods)
					.Where(m => m.HasBody && m.Body.LocalVarToken.ToUInt32() == localToken)
					.Select(m => m.Body.Variables.Select(v => new VariableDefinition(v.VariableType)).ToList())
					.FirstOrDefault()
				?? throw new InvalidOperationException(string.Format("No method body has the local signature 0x{0:x8}", localToken));

			Dictionary<int, string> strings = null;
			var instructions = new SortedDictionary<int, Instruction>();
			Func<int> position = () => (int)reader.BaseStream.Position - start;
			Func<int, object> token = value => module.LookupToken(value)
				?? throw new InvalidOperationException(string.Format("Cannot resolve the token 0x{0:x8}", value));
			while (position() < codeSize) {
				int offset = position();
				try {
					int value = reader.ReadByte();
					if (value == 0xFE) value = 0xFE00 | reader.ReadByte();
					OpCode opCode;
					if (!opCodes.TryGetValue(value, out opCode))
						throw new InvalidOperationException("unknown opcode 0x" + value.ToString("x2"));
					var instruction = Instruction.Create(OpCodes.Nop);
					instruction.OpCode = opCode;
					instruction.Offset = offset;
					switch (opCode.OperandType) {
						case OperandType.InlineNone:
							break;
						case OperandType.ShortInlineBrTarget:
							int shortDelta = reader.ReadSByte();
							instruction.Operand = position() + shortDelta;
							break;
						case OperandType.InlineBrTarget:
							int delta = reader.ReadInt32();
							instruction.Operand = position() + delta;
							break;
						case OperandType.InlineSwitch:
							var deltas = new int[reader.ReadInt32()];
							for (int i = 0; i < deltas.Length; i++) deltas[i] = reader.ReadInt32();
							int next = position();
							instruction.Operand = deltas.Select(d => next + d).ToArray();
							break;
						case OperandType.InlineString:
							int stringToken = reader.ReadInt32();
							if (stringToken >> 24 != 0x70) throw new InvalidOperationException(string.Format("0x{0:x8} is no string token", stringToken));
							strings = strings ?? UserStrings(module);
							instruction.Operand = strings[stringToken & 0xFFFFFF];
							break;
						case OperandType.ShortInlineI:
							instruction.Operand = opCode == OpCodes.Ldc_I4_S ? (object)reader.ReadSByte() : reader.ReadByte();
							break;
						case OperandType.InlineI:
							instruction.Operand = reader.ReadInt32();
							break;
						case OperandType.InlineI8:
							instruction.Operand = reader.ReadInt64();
							break;
						case OperandType.ShortInlineR:
							instruction.Operand = reader.ReadSingle();
							break;
						case OperandType.InlineR:
							instruction.Operand = reader.ReadDouble();
							break;
						case OperandType.ShortInlineVar:
							instruction.Operand = variables[reader.ReadByte()];
							break;
						case OperandType.InlineVar:
							instruction.Operand = variables[reader.ReadUInt16()];
							break;
						case OperandType.ShortInlineArg:
							instruction.Operand = Argument(method, reader.ReadByte());
							break;
						case OperandType.InlineArg:
							instruction.Operand = Argument(method, reader.ReadUInt16());
							break;
						default:
							instruction.Operand = token(reader.ReadInt32());
							break;
					}
					instructions.Add(offset, instruction);
				} catch (Exception e) {
					throw new InvalidOperationException(string.Format("Cannot read the instruction at IL_{0:x4}: {1}", offset, e.Message), e);
				}
			}

			Func<int, Instruction> at = offset => offset == codeSize ? null
				: instructions.ContainsKey(offset) ? instructions[offset]
				: throw new InvalidOperationException(string.Format("No instruction starts at IL_{0:x4}", offset));
			foreach (var instruction in instructions.Values) {
				if (instruction.OpCode.OperandType == OperandType.ShortInlineBrTarget || instruction.OpCode.OperandType == OperandType.InlineBrTarget)
					instruction.Operand = at((int)instruction.Operand);
				else if (instruction.OpCode.OperandType == OperandType.InlineSwitch)
					instruction.Operand = ((int[])instruction.Operand).Select(at).ToArray();
			}

			var handlers = new List<ExceptionHandler>();
			for (bool more = (flags & 0x8) != 0; more; ) {
				reader.BaseStream.Position = (reader.BaseStream.Position + 3) & ~3;
				int kind = reader.ReadByte();
				bool fat = (kind & 0x40) != 0;
				more = (kind & 0x80) != 0;
				int dataSize = fat ? reader.ReadByte() | reader.ReadByte() << 8 | reader.ReadByte() << 16 : reader.ReadByte();
				if (!fat) reader.ReadUInt16();
				Func<int> offsetField = fat ? (Func<int>)reader.ReadInt32 : () => reader.ReadUInt16();
				Func<int> lengthField = fat ? (Func<int>)reader.ReadInt32 : () => reader.ReadByte();
				for (int i = 0; i < (dataSize - 4) / (fat ? 24 : 12); i++) {
					var handler = new ExceptionHandler((ExceptionHandlerType)offsetField());
					int tryStart = offsetField(), tryEnd = tryStart + lengthField();
					int handlerStart = offsetField(), handlerEnd = handlerStart + lengthField();
					int extra = reader.ReadInt32();
					handler.TryStart = at(tryStart);
					handler.TryEnd = at(tryEnd);
					handler.HandlerStart = at(handlerStart);
					handler.HandlerEnd = at(handlerEnd);
					if (handler.HandlerType == ExceptionHandlerType.Filter)
						handler.FilterStart = at(extra);
					else if (handler.HandlerType == ExceptionHandlerType.Catch)
						handler.CatchType = (TypeReference)token(extra);
					handlers.Add(handler);
				}
			}

			body.MaxStackSize = maxStack;
			body.InitLocals = (flags & 0x10) != 0;
			body.LocalVarToken = new MetadataToken(localToken);
			body.Variables.Clear();
			foreach (var variable in variables) body.Variables.Add(variable);
			body.Instructions.Clear();
			foreach (var instruction in instructions.Values) body.Instructions.Add(instruction);
			body.ExceptionHandlers.Clear();
			foreach (var handler in handlers) body.ExceptionHandlers.Add(handler);
		}

		/// <summary>
		/// The index an argument has in IL: `this` is argument 0 of an instance method.
		/// </summary>
		static int ArgumentIndex(MethodDefinition method, object operand)
		{
			var parameter = (ParameterDefinition)operand;
			return parameter == method.Body.ThisParameter ? 0 : parameter.Index + (method.HasThis ? 1 : 0);
		}

		static ParameterDefinition Argument(MethodDefinition method, int index)
		{
			if (!method.HasThis) return method.Parameters[index];
			return index == 0 ? method.Body.ThisParameter : method.Parameters[index - 1];
		}

		/// <summary>
		/// Cecil reads the TypeSpec of a generic parameter as the parameter itself: its token in IL is
		/// the TypeSpec row whose signature is VAR or MVAR and the parameter's position.
		/// </summary>
		static uint TypeSpecToken(Dictionary<string, uint> typeSpecs, GenericParameter parameter)
		{
			var signature = new[] { (byte)(parameter.Type == GenericParameterType.Method ? 0x1E : 0x13), (byte)parameter.Position };
			uint token;
			if (!typeSpecs.TryGetValue(BitConverter.ToString(signature), out token))
				throw new InvalidOperationException("No TypeSpec in the file for " + parameter);
			return token;
		}

		/// <summary>
		/// The tokens of the module's TypeSpec rows by their signatures, read from its file.
		/// </summary>
		static Dictionary<string, uint> TypeSpecs(ModuleDefinition module)
		{
			var typeSpecs = new Dictionary<string, uint>();
			using (var pe = new PEReader(File.OpenRead(module.FullyQualifiedName))) {
				var reader = pe.GetMetadataReader();
				for (int row = reader.GetTableRowCount(TableIndex.TypeSpec); row > 0; row--)
					typeSpecs[BitConverter.ToString(reader.GetBlobBytes(reader.GetTypeSpecification(MetadataTokens.TypeSpecificationHandle(row)).Signature))] = 0x1B000000u | (uint)row;
			}
			return typeSpecs;
		}

		/// <summary>
		/// The strings of the module's #US heap by their offsets, read from its file.
		/// </summary>
		static Dictionary<int, string> UserStrings(ModuleDefinition module)
		{
			var strings = new Dictionary<int, string>();
			using (var pe = new PEReader(File.OpenRead(module.FullyQualifiedName))) {
				var reader = pe.GetMetadataReader();
				for (var handle = MetadataTokens.UserStringHandle(1); !handle.IsNil; handle = reader.GetNextHandle(handle))
					strings[MetadataTokens.GetHeapOffset(handle)] = reader.GetUserString(handle);
			}
			return strings;
		}
	}
}
