/*
 * Labels ribbon commands with the document's dimension tags, written as the tag name and value. A
 * command is hidden when its index has no matching tag or the file lacks a valid document version.
 */
using AddinInterfaces.Interfaces;
using AddinMenu.Properties;
using System;
using DotNetUtils;
using AddinAPI;
using System.Drawing;

namespace AddinMenu.MenuHandlers
{
	[MenuHandler(Names = new[] { "dimension_1", "dimension_2", "dimension_3" })]
	public class Dimensions : MenuHandlerBase
	{
		public override async System.Threading.Tasks.Task Do(ICallContext context)
		{
		}

		private bool IsValidDimension(ICallContext context, int index)
		{
			if (context.File == null || context.File.IsValidDocumentVersion() == false)
			{
				return false;
			}

			// The command index is 1-based: with two tags, index 2 reads tag 1 and index 3 is
			// rejected.
			if (index > context.File.Document.get_dimension_tags.Count)
			{
				return false;
			}

			return true;
		}


		public override Bitmap GetBitmap(ICallContext context)
		{
			var index = context.RibbonControl.GetCommandIndex();
			if (index == null)
			{
				return null;
			}

			if (!IsValidDimension(context, index.Value))
			{
				return null;
			}

			return Resources.Process_32x32.Clone() as System.Drawing.Bitmap;
		}


		public override string GetLabel(ICallContext context)
		{
			try
			{
				var index = context.RibbonControl.GetCommandIndex();
				if (index == null)
				{
					return "";
				}

				return GetDimName(context, index.Value);
			}
			catch (Exception e)
			{
				// A failure is logged as a warning and yields an empty label, which also hides the
				// command.
				e.LogExceptionWarn("GetLabel");
			}

			return "";
			
		}

		public override bool IsVisible(ICallContext context)
		{
			// The command is visible only with a non-empty label, so an index past the tag list
			// hides it; the validity task is waited on synchronously through Result.
			return context.File != null && !GetLabel(context).IsNullOrWhiteSpace() && IsValidFileAndNotLoading(context).Result;
		}

		public override bool IsEnabled(ICallContext context)
		{
			return  IsValidFileAndNotLoading(context).Result;
		}

		private string GetDimName(ICallContext context, int index)
		{
			if (!IsValidDimension(context, index))
			{
				return "";
			}
			if (context.File == null || context.File.IsValidDocumentVersion() == false)
			{
				return "";
			}

			// Ampersands are doubled so the label shows them literally instead of as accelerator
			// markers.
			string dimTag = context.File.Document.get_dimension_tags[index - 1].name.Replace("&", "&&");
			// Make first letter upper case
			dimTag = char.ToUpper(dimTag[0]).ToString() + dimTag.Substring(1);

			return dimTag + ": " + context.File.Document.get_dimension_tags[index - 1].value.Replace("&", "&&");
		}
	}
}
