/*
 * A list of mail strings; its [Storage] field is what Storage saves and loads.
 */
using Godot;
using Godot.Collections;
using System.Collections.Generic;
using Renvelin;

namespace BlockMerger
{
public class MailingList : Saveable {

    public void doBeforeSave() {
    }

    public Saveable doAfterLoad() {
        return this;
    }
    

    [Storage]
    public List<string> mails = new List<string>();

}
}
