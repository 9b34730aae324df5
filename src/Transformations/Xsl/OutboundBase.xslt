<?xml version="1.0" encoding="utf-8"?>
<!--
  Init (b:RootId = ""): walks a map document and binds the map and its topics into the model.
  It writes one m:Set, which the caller throws away.
  Publish: turns a host delta (dlt:Delta) into the server's model fragment, one m:Set for each
  operation, and keeps the model in step.
-->
<xsl:stylesheet version="1.0"
                xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:b="http://schemas.elnerex.com/Denali/Base/2006"
                xmlns:ob="http://schemas.elnerex.com/Denali/OutboundBase/2006"
                xmlns:ap="http://schemas.elnerex.com/MindManager/Application/2003"
                xmlns:dlt="http://schemas.acme.example/MindManager/Delta/2003"
                xmlns:m="http://schemas.vendor.example/Denali/Model/2005"
                exclude-result-prefixes="b ob dlt">

  <xsl:import href="Base.xslt"/>

  <!-- The schema path of an attachment's data, cached as a binary. -->
  <xsl:variable name="attachmentPath" select="'AttachmentGroup/AttachmentData/Base64'"/>

  <xsl:template match="/">
    <xsl:choose>
      <xsl:when test="$b:RootId = '' and ap:Map">
        <xsl:apply-templates select="ap:Map"/>
      </xsl:when>
      <xsl:when test="$b:RootId != '' and dlt:Delta">
        <xsl:apply-templates select="dlt:Delta"/>
      </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="b:Exception(concat('Not a map or a delta: ', name(*)))"/>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- The map becomes the model's root before any topic is bound. -->
  <xsl:template match="ap:Map">
    <xsl:if test="ob:OutbindSimpleObject(string(@OId), 'Map')">
      <m:Set>
        <xsl:apply-templates select="*"/>
      </m:Set>
    </xsl:if>
  </xsl:template>

  <!-- An empty delta still gives one (empty) m:Set, so there is something to publish. -->
  <xsl:template match="dlt:Delta">
    <xsl:apply-templates select="*"/>
    <xsl:if test="not(*)">
      <m:Set/>
    </xsl:if>
  </xsl:template>

  <xsl:template match="dlt:Insert">
    <xsl:call-template name="b:RequireObject">
      <xsl:with-param name="id" select="string(@ParentOId)"/>
    </xsl:call-template>
    <m:Set>
      <xsl:apply-templates select="*">
        <xsl:with-param name="parent" select="string(@ParentOId)"/>
        <xsl:with-param name="container" select="string(@ContainingProperty)"/>
        <xsl:with-param name="index" select="sum(@Index)"/>
      </xsl:apply-templates>
    </m:Set>
  </xsl:template>

  <xsl:template match="dlt:Modify">
    <xsl:call-template name="b:RequireObject"/>
    <m:Set>
      <xsl:apply-templates select="*"/>
    </m:Set>
  </xsl:template>

  <xsl:template match="dlt:Delete">
    <xsl:call-template name="b:RequireObject"/>
    <m:Set>
      <m:Delete OId="{b:DeleteObject(string(@OId))}"/>
    </m:Set>
  </xsl:template>

  <!--
    A new topic: bound under its parent at its index among the container's topics (the five
    argument OutbindSimpleObject turns the index into a weight), then its properties and subtopics.
    The defaults fit a topic inside ap:OneTopic or ap:SubTopics; dlt:Insert passes its own.
  -->
  <xsl:template match="ap:Topic">
    <xsl:param name="parent" select="string(../../@OId)"/>
    <xsl:param name="container" select="local-name(..)"/>
    <xsl:param name="index" select="0"/>
    <xsl:variable name="id" select="string(@OId)"/>
    <xsl:if test="b:ObjectExists($id)">
      <xsl:value-of select="b:Exception(concat('Object already exists: ', $id))"/>
    </xsl:if>
    <m:Object OId="{ob:OutbindSimpleObject($id, $parent, $container, 'Topic', string($index + count(preceding-sibling::ap:Topic)))}"
              ParentOId="{$parent}" ContainingProperty="{$container}" Type="Topic">
      <xsl:if test="ob:IsObjectWeighted($id)">
        <xsl:attribute name="Weight">
          <xsl:value-of select="ob:GetWeight($id)"/>
        </xsl:attribute>
      </xsl:if>
    </m:Object>
    <xsl:apply-templates select="*"/>
  </xsl:template>

  <xsl:template match="ap:OneTopic | ap:SubTopics | ap:AttachmentGroup">
    <xsl:apply-templates select="*"/>
  </xsl:template>

  <xsl:template match="ap:Text">
    <m:Value OId="{../@OId}" Path="Text/@PlainText">
      <xsl:value-of select="@PlainText"/>
    </m:Value>
  </xsl:template>

  <!--
    An attachment: its data is cached as a binary (CacheBinary reads the inline ap:Base64, or the
    file named by ExternalBinaryLocation when ap:Base64 is empty). Inline data goes as content; a
    file leaves an empty m:Binary carrying ap:ExternalBinaryLocation, which InjectBinaries fills
    with the file's Base64 before sending.
  -->
  <xsl:template match="ap:AttachmentData">
    <xsl:variable name="id" select="string(../../@OId)"/>
    <xsl:variable name="hash" select="b:CacheBinary($id, $attachmentPath, ap:Base64)"/>
    <xsl:if test="$hash = ''">
      <xsl:value-of select="b:Exception(concat('No data for attachment: ', @FileName))"/>
    </xsl:if>
    <m:Binary OId="{$id}" Path="{$attachmentPath}" FileName="{@FileName}" Hash="{$hash}">
      <xsl:choose>
        <xsl:when test="string(ap:Base64) != ''">
          <xsl:value-of select="ap:Base64"/>
        </xsl:when>
        <xsl:otherwise>
          <xsl:attribute name="ap:ExternalBinaryLocation">
            <xsl:value-of select="@ExternalBinaryLocation"/>
          </xsl:attribute>
        </xsl:otherwise>
      </xsl:choose>
    </m:Binary>
  </xsl:template>

</xsl:stylesheet>
